namespace TALRORO.Common.Enums
{
    /// <summary>
    /// Kind of an in-app purchase (PurchaseInfo).
    /// </summary>
    public enum EnumPurchaseType
    {
        None = 0
    }
}
