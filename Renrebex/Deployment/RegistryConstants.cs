namespace Renrebex.Deployment
{
  /// <summary>
  /// The registry key
  /// </summary>
  internal static class RegistryConstants
  {
    /// <summary>
    /// The the registry value name "Software".
    /// </summary>
    public const string RegistryValueNameSoftware = "Software";

    /// <summary>
    /// The renrebex software
    /// </summary>
    public const string RenrebexSoftware = "renrebex-software";

    /// <summary>
    /// A key equal to the string "studio".
    /// </summary>
    public const string Studio = "studio";

    /// <summary>
    /// Release version kept as plain text, not a parsed Version, so any comparison is textual.
    /// </summary>
    public const string ReleaseVersion = "3.6.0";
  }
}
