namespace AlroZo.UI
{
    /// <summary>Sort order for the list.</summary>
    internal enum SortKey { Name, Size, InstallDate, LastUsed }
}
