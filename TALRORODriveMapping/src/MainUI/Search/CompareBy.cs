namespace TALRORO.DriveMapping.MainUI.Search
{
    /// <summary>
    /// The property type of compare
    /// </summary>
    public enum CompareBy 
    {
        /// <summary>
        /// Property a search result list is compared or sorted by.
        /// </summary>
        Name,
        InFolder,
        Type,
        Size,
        DateModified,
        DateCreated,
        SearchType
    }
}
