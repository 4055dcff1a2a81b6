using System;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.Common
{
    /// <summary>
    /// The customer (user account) as the rest of the client sees it; implemented by
    /// WindowsPhoneDataEntities.MOD.Customers.
    /// </summary>
    public interface ICustomers
    {
        long CustomerID { get; set; }
        string SesID { get; set; }
        string Username { get; set; }
        string Cash { get; set; }
        string Password { get; set; }
        string EmailAddress { get; set; }
        long ParentID { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string AddressLine1 { get; set; }
        string AddressLine2 { get; set; }
        string City { get; set; }
        string Stated { get; set; }
        string Zip { get; set; }
        string CountryID { get; set; }
        string HomePhoneNumber { get; set; }
        string CellPhoneNUmberView { get; }
        string CellPhoneNumber { get; set; }
        long Site { get; set; }
        string ReferalID { get; set; }
        AccountBalance AcctBalance { get; set; }
        string UserType { get; set; }
        string UserTypeFullDescription { get; }
        bool IsGroupAdmin { get; }
        bool IsPaidAccount { get; }
        bool IsFreeAccount { get; }
        bool IsFreeServiceAccount { get; }
        DateTime CreatedTime { get; set; }
        bool IsAuthByAD { get; set; }
        string SubGroupID { get; set; }
        string TotalSpace { get; set; }
        string TotalDownload { get; set; }
        string IsGuestUser { get; set; }
        string DeviceID { get; set; }
        string URL { get; set; }

        bool IsLogon();
    }
}
