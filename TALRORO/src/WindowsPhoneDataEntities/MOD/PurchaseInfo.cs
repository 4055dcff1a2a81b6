/*
 * Holds one purchase record for data binding: product ID, amount and unit, purchase type, receipt
 * text and transaction ID. Every setter goes through SetProperty, and changes to AmountUnit or
 * Amount also raise a notification for the computed AmountString, which ToString returns for
 * display.
 */
using System;
using TALRORO.Common.Enums;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class PurchaseInfo : BindableBase
    {
        private string productid;
        public string ProductID
        {
            get { return productid; }
            set
            {
                SetProperty(ref productid, value);
            }
        }

        private string amountUnit;
        public string AmountUnit
        {
            get { return amountUnit; }
            // AmountString has no setter, so it is notified by name here and in Amount, only when
            // SetProperty reports a change.
            set { if (SetProperty(ref amountUnit, value)) { NotifyPropertyChange("AmountString"); } }
        }

        private double amount;
        public double Amount
        {
            get { return amount; }
            set { if (SetProperty(ref amount, value)) { NotifyPropertyChange("AmountString"); } }
        }
        public string AmountString
        {
            get
            {
                // The unit is prefixed with no separator and the number uses current-culture
                // formatting, e.g. unit "$" and amount 4.99 give "$4.99"; a null unit adds
                // nothing.
                return AmountUnit + Amount.ToString();
            }
        }

        private EnumPurchaseType purchasetype;
        public EnumPurchaseType PurchaseType
        {
            get { return purchasetype; }
            set
            {
                SetProperty(ref purchasetype, value);
            }
        }

        private string receiptstr;
        public string ReceiptStr
        {
            get { return receiptstr; }
            set
            {
                SetProperty(ref receiptstr, value);
            }
        }

        private Guid transactionID;
        public Guid TransactionID
        {
            get { return transactionID; }
            set
            {
                SetProperty(ref transactionID, value);
            }
        }

        public override string ToString()
        {
            return AmountString;
        }
    }
}
