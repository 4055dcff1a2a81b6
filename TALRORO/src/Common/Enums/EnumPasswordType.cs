namespace TALRORO.Common.Enums
{
    /// <summary>
    /// Which account password an API call compares or changes.
    /// </summary>
    public enum EnumPasswordType
    {
        Password4WebDAV = 0
    }
}
