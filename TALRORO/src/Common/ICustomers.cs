namespace TALRORO.Common
{
    /// <summary>
    /// The customer (user account) as the rest of the client sees it; implemented by
    /// WindowsPhoneDataEntities.MOD.Customers.
    /// </summary>
    public interface ICustomers
    {
        long CustomerID { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        string EmailAddress { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string AddressLine1 { get; set; }
        string AddressLine2 { get; set; }
        string City { get; set; }
        string Zip { get; set; }
        string CountryID { get; set; }
        string HomePhoneNumber { get; set; }
        string CellPhoneNumber { get; set; }
        long Site { get; set; }
        string UserType { get; set; }
        string SubGroupID { get; set; }
    }
}
