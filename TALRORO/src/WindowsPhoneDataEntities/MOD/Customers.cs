namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    using System;
    using Common;
    using TALRORO.Common.Util;

    /// <summary>
    ///    Main data entity for the business logic;
    /// </summary>
    public class Customers : BindableBase, ICustomers
    {
        /// <summary>
        /// These strings are raised as property-change names. They must match the property names
        /// exactly, including the capital U in CellPhoneNUmberView, or dependent views will not
        /// refresh.
        /// </summary>
        private const string StrCellPhoneNUmberView = "CellPhoneNUmberView";
        private const string StrUserTypeFullDescription = "UserTypeFullDescription";

        private long customerID;

        private string sesID;

        private string username;

        private string cash;

        private string password;

        /// <summary>
        /// email address of the customer ;the property is stored as a string rather than MailAddress
        /// Because the email address may contains some characters which make MailAddress throw exception.
        /// Email Address is used to NorroRia login  therefore, Email Address is Required.
        /// </summary>         
        public string emailAddress;

        private long parentID;

        /// <summary>
        /// Public field behind FirstName. Writing it directly raises no change notification; set
        /// the property instead so bound views update.
        /// </summary>
        public string firstName;

        /// <summary>
        /// Public field behind LastName. Direct writes skip the change notification in the same
        /// way.
        /// </summary>
        public string lastName;

        private string addressLine1;

        private string addressLine2;

        private string city;

        private string stated;

        private string zip;

        private string countryID;

        private string homePhoneNumber;

        private string cellPhoneNumber;

        private long site;

        private string referalID;

        private AccountBalance acctBalance;

        private string userType;

        /// <summary>
        /// Holds DateTime.MinValue until set, since DateTime cannot be null.
        /// </summary>
        private DateTime createdTime;

        /// <summary>
        /// Identify if this user is a AD account.
        /// </summary>
        private bool isAuthByAD;

        private string subGroupID;

        private string totalSpace;

        private string totalDownload;

        private string isGuestUser;

        private string deviceID;

        private string url;

        /// <summary>
        ///     unique id in the NorroRia for each user;
        /// </summary>
        public long CustomerID
        {
            get {
                return this.customerID;
            }
            set {
                this.SetProperty(ref this.customerID, value);
            }
        }

        /// <summary>
        ///     the session id of the user which is used for identify the user in some web requests;
        /// </summary>
        public string SesID {
            get {
                return this.sesID;
            }
            set {
                this.SetProperty(ref this.sesID, value);
            }
        }

        /// <summary>
        ///     user name which is used for login and identify the user
        /// </summary>
        public string Username {
            get {
                return this.username;
            }
            set {
                this.SetProperty(ref this.username, value);
            }
        }

        /// <summary>
        ///     cash of the user ,rarely used
        /// </summary>
        public string Cash {
            get {
                return this.cash;
            }
            set {
                this.SetProperty(ref this.cash, value);
            }
        }

        /// <summary>
        ///     the user password. rarely used.
        /// </summary>
        public string Password {
            get {
                return this.password;
            }
            set {
                this.SetProperty(ref this.password, value);
            }
        }

        /// <summary>
        /// email address of the customer ;the property is stored as a string rather than MailAddress
        /// Because the email address may contains some characters which make MailAddress throw exception.
        /// Email Address is used to NorroRia login  therefore, Email Address is Required.
        /// </summary>  
        public string EmailAddress{
            get {
                return this.emailAddress;
            }
            set {
                this.SetProperty(ref this.emailAddress, value);
            }
        }

        /// <summary>
        ///		the parent user ID of this user ,'0' if no parent；
        /// </summary>
        public long ParentID {
            get {
                return this.parentID;
            }
            set {
                this.SetProperty(ref this.parentID, value);
            }
        }

        /// <summary>
        ///     the first name of this user.
        /// </summary>
        public string FirstName {
            get {
                return this.firstName;
            }
            set {
                this.SetProperty(ref this.firstName, value);
            }
        }

        /// <summary>
        ///     the last name of this user.
        /// </summary>
        public string LastName
        {
            get
            {
                return this.lastName;
            }

            set
            {
                this.SetProperty(ref this.lastName, value);
            }
        }

        public string AddressLine1
        {
            get {
                return this.addressLine1;
            }
            set {
                this.SetProperty(ref this.addressLine1, value);
            }
        }

        public string AddressLine2
        {
            get {
                return this.addressLine2;
            }
            set {
                this.SetProperty(ref this.addressLine2, value);
            }
        }

        public string City
        {
            get {
                return this.city;
            }
            set {
                this.SetProperty(ref this.city, value);
            }
        }

        public string Stated
        {
            get {
                return this.stated;
            }
            set {
                this.SetProperty(ref this.stated, value);
            }
        }

        public string Zip
        {
            get {
                return this.zip;
            }
            set {
                this.SetProperty(ref this.zip, value);
            }
        }

        public string CountryID
        {
            get {
                return this.countryID;
            }
            set {
                this.SetProperty(ref this.countryID, value);
            }
        }

        public string HomePhoneNumber
        {
            get {
                return this.homePhoneNumber;
            }
            set {
                this.SetProperty(ref this.homePhoneNumber, value);
            }
        }

        /// <summary>
        /// Read-only view of CellPhoneNumber. It is refreshed only by the CellPhoneNumber setter,
        /// which raises this name as well.
        /// </summary>
        public string CellPhoneNUmberView
        {
            get {
                // Only an empty string maps to "none". A null number is not equal to "", so null
                // is returned as it is.
                if (this.cellPhoneNumber != "") {
                    return this.cellPhoneNumber;
                } else {
                    return "none";
                }
            }
        }

        /// <summary>
        ///    CellPhone number;
        /// </summary>
        public string CellPhoneNumber
        {
            get {
                return this.cellPhoneNumber;
            }
            set {
                // The dependent view is re-notified only when SetProperty reports an actual
                // change, so setting the same number twice raises nothing extra.
                if (this.SetProperty(ref this.cellPhoneNumber, value)) {
                    NotifyPropertyChange(StrCellPhoneNUmberView);
                }
            }
        }

        /// <summary>
        ///    reserved field , do not use.
        /// </summary>
        public long Site
        {
            get {
                return this.site;
            }
            set {
                this.SetProperty(ref this.site, value);
            }
        }

        /// <summary>
        ///    reserved field  , do not use.
        /// </summary>
        public string ReferalID
        {
            get {
                return this.referalID;
            }
            set {
                this.SetProperty(ref this.referalID, value);
            }
        }

        /// <summary>
        ///     the balance infomation of this user.
        /// </summary>
        public AccountBalance AcctBalance
        {
            get {
                return this.acctBalance;
            }
            set {
                this.SetProperty(ref this.acctBalance, value);
            }
        }

        /// <summary>
        ///    Judge weather the user has login in successfully.
        /// </summary>
        /// <returns></returns>
        public bool IsLogon()
        {
            // The customer ID stays 0 until a login fills it in. Zero or any negative ID counts as
            // not logged on.
            return this.CustomerID > 0;
        }

        /// <summary>
        ///		the user type of NorroRia user:
        ///	    F-FreeUser；
        /// P-PaidUser；
        /// T-TrueUser；
        /// G-FreeGroupMember；
        /// H-TrueGroupMember；
        /// I-PaidGroupMember；
        /// J-Free Sub Group Administrator；
        /// K-True Sub Group Administrator；
        /// L-Paid Sub Group Administrator;"
        /// V Vendor Member
        /// </summary>
        public string UserType
        {
            get {
                return this.userType;
            }
            set {
                // Only UserTypeFullDescription is re-notified here. Bindings to IsGroupAdmin,
                // IsPaidAccount, IsFreeAccount and IsFreeServiceAccount also read userType, but
                // they get no change event from this setter.
                if (this.SetProperty(ref this.userType, value)) {
                    NotifyPropertyChange(StrUserTypeFullDescription);
                }
            }
        }

        /// <summary>
        ///     user type description
        /// </summary>
        public string UserTypeFullDescription
        {
            get {
                // Any non-empty code not listed below yields "Error", while null or empty yields
                // "". Codes are compared case-sensitively, so "f" gives "Error".
                string result = "Error";
                if (string.IsNullOrEmpty(this.userType)) {
                    result = "";
                } else if (this.userType.Equals("F")) {
                    result = "Free User";
                } else if (this.UserType.Equals("P")) {
                    result = "Paid User";
                } else if (this.userType.Equals("T")) {
                    result = "True User";
                } else if (this.userType.Equals("G")) {
                    result = "Free Group Member";
                } else if (this.userType.Equals("H")) {
                    result = "True Group Member";
                } else if (this.userType.Equals("I")) {
                    result = "Paid Group Member";
                } else if (this.userType.Equals("J")) {
                    result = "Free Sub Group Administrator";
                } else if (this.userType.Equals("K")) {
                    result = "True Sub Group Administrator";
                } else if (this.userType.Equals("L")) {
                    result = "Paid Sub Group Administrator";
                } else if (this.userType.Equals("V")) {
                    result = "Vendor Member";
                }

                return result;
            }
        }

        /// <summary>
        ///     whether a user is the administrator of this group;Administrator has high permission of the group.
        /// 
        /// </summary>
        public bool IsGroupAdmin
        {
            get {
                // True only for codes J, K and L. Every other code, including null, gives false.
                return this.userType == "J" || this.userType == "K" || this.userType == "L";
            }
        }

        /// <summary>
        /// whether this user is paid user.
        /// </summary>
        public bool IsPaidAccount
        {
            get {
                // True only for codes P and I. Every other code, including null, gives false.
                return this.userType == "P" || this.userType == "I";
            }
        }

        /// <summary>
        /// whether the service is free to this user.
        /// </summary>
        public bool IsFreeAccount
        {
            get {
                // True only for codes F and G.
                return this.userType == "F" || this.userType == "G";
            }
        }

        /// <summary>
        ///     whether this user will be charged when use the service.
        /// </summary>
        public bool IsFreeServiceAccount
        {
            get {
                // This is the plain negation of IsPaidAccount, not the same test as IsFreeAccount.
                // Null, empty and unknown codes, and T, H, J, K, L and V, all give true here.
                return !this.IsPaidAccount;
            }
        }

        /// <summary>
        /// time this user object is created.
        /// </summary>
        public DateTime CreatedTime
        {
            get {
                return this.createdTime;
            }
            set {
                this.SetProperty(ref this.createdTime, value);
            }
        }

        /// <summary>
        /// whether this user authorized by AD.
        /// </summary>
        public bool IsAuthByAD
        {
            get {
                return this.isAuthByAD;
            }
            set {
                this.SetProperty(ref this.isAuthByAD, value);
            }
        }

        /// <summary>
        /// AD subgroup the user belong to.
        /// </summary>
        public string SubGroupID
        {
            get {
                return this.subGroupID;
            }
            set {
                this.SetProperty(ref this.subGroupID, value);
            }
        }

        /// <summary>
        ///     created for legacy reason; no meaning now.
        /// </summary>
        public string TotalSpace
        {
            get {
                return this.totalSpace;
            }
            set {
                this.SetProperty(ref this.totalSpace, value);
            }
        }

        /// <summary>
        ///    created for legacy reason; no meaning now.
        /// </summary>
        public string TotalDownload
        {
            get {
                return this.totalDownload;
            }
            set {
                this.SetProperty(ref this.totalDownload, value);
            }
        }

        /// <summary>
        ///     whether other users can upload files or view file history on this user' name;this is the way to
        /// share folders to others.
        /// </summary>
        public string IsGuestUser
        {
            get {
                return this.isGuestUser;
            }
            set {
                this.SetProperty(ref this.isGuestUser, value);
            }
        }

        /// <summary>
        ///     DEVICE ID distributed by NorroRia; 
        /// </summary>
        public string DeviceID
        {
            get {
                return this.deviceID;
            }
            set {
                this.SetProperty(ref this.deviceID, value);
            }
        }

        /// <summary>
        ///     URL which should be used as the base url to all other functions;
        /// </summary>
        public string URL
        {
            get {
                return this.url;
            }
            set {
                this.SetProperty(ref this.url, value);
            }
        }
    }
}
