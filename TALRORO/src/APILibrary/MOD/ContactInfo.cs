/*
 * Bindable contact record holding name, email, postal address, phone numbers, company, note,
 * creation time and photo ID. Every setter goes through BindableBase.SetProperty. The backing
 * fields are declared beside their properties, some partway down the class, but all are stored the
 * same way.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.MOD
{
    public class ContactInfo : BindableBase
    {
        long contactID;
        string email;
        string firstname;
        string lastname;
        string addressline1;
        string addressline2;
        string city;
        int stateID;
        string zip;

        public string Zip
        {
            get { return zip; }
            set { SetProperty(ref zip, value); }
        }
        /// <summary>
        /// State and country are held as integer IDs, not names, and read 0 until set.
        /// </summary>
        public int StateID
        {
            get { return stateID; }
            set { SetProperty(ref stateID, value); }
        }
        public string City
        {
            get { return city; }
            set { SetProperty(ref city, value); }
        }
        public string Addressline2
        {
            get { return addressline2; }
            set { SetProperty(ref addressline2, value); }
        }
        public string Addressline1
        {
            get { return addressline1; }
            set { SetProperty(ref addressline1, value); }
        }
        public string Lastname
        {
            get { return lastname; }
            set { SetProperty(ref lastname, value); }
        }
        public string Firstname
        {
            get { return firstname; }
            set { SetProperty(ref firstname, value); }
        }
        /// <summary>
        /// The email is stored as given, with no format check.
        /// </summary>
        public string Email
        {
            get { return email; }
            set { SetProperty(ref email, value); }
        }
        /// <summary>
        /// ContactID stays 0 until a caller sets it, because the class does not generate one.
        /// </summary>
        public long ContactID
        {
            get { return contactID; }
            set { SetProperty(ref contactID, value); }
        }

        int countryID;

        public int CountryID
        {
            get { return countryID; }
            set { SetProperty(ref countryID, value); }
        }
        string homePhoneNumber;

        /// <summary>
        /// Home, cell and work numbers are separate strings with no shared format rule.
        /// </summary>
        public string HomePhoneNumber
        {
            get { return homePhoneNumber; }
            set { SetProperty(ref homePhoneNumber, value); }
        }
        string cellPhoneNumber;

        public string CellPhoneNumber
        {
            get { return cellPhoneNumber; }
            set { SetProperty(ref cellPhoneNumber, value); }
        }
        string workPhoneNumber;

        public string WorkPhoneNumber
        {
            get { return workPhoneNumber; }
            set { SetProperty(ref workPhoneNumber, value); }
        }
        string companyName;

        public string CompanyName
        {
            get { return companyName; }
            set { SetProperty(ref companyName, value); }
        }

        string createTime;

        /// <summary>
        /// The creation time is kept as text, so this class does no date parsing or formatting.
        /// </summary>
        public string CreateTime
        {
            get { return createTime; }
            set { SetProperty(ref createTime, value); }
        }

        string note;

        public string Note
        {
            get { return note; }
            set { SetProperty(ref note, value); }
        }

        long photoID;

        /// <summary>
        /// PhotoID is a numeric reference only, and the class holds no image data.
        /// </summary>
        public long PhotoID
        {
            get { return photoID; }
            set { SetProperty(ref photoID, value); }
        }
    }
}
