namespace Renrebex.Deployment
{
  /// <summary>
  /// An enumeration of the various
  /// modes that this application can execute in.
  /// </summary>
  public enum ApplicationMode
  {
    /// <summary>
    /// The application will run in qvx connector integration mode.
    /// </summary>
    QvxConnector=0,

    /// <summary>
    /// The application will run in standalone mode.
    /// </summary>
    Standalone=1
  }
}
