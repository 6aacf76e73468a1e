namespace Utilities
{
    /// <summary>
    /// Reports the percent of drivers added so far by DismUtils.AddDriver over a folder.
    /// </summary>
    public delegate void AddDriverProgressCallback(int percent);
}
