namespace Renrebex.Deployment.Components
{
    /// <summary>
    /// Two kinds of folder browser root: a special folder or a plain path.
    /// </summary>
    public enum FolderBrowserRoot { SpecialFolder, Path }
}
