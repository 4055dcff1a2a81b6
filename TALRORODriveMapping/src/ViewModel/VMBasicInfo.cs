/*
 * Loads the account balance through the shared APIUtil instance when the base class runs
 * DoLoadData, and exposes it read-only.
 */
using TALRORO.DriveMapping.Code;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;

namespace TALRORO.DriveMapping.ViewModel
{
    public class VMBasicInfo : VMBase
    {
        public VMBasicInfo()
        {

        }
        public VMBasicInfo(EventHandler eventLoad = null)
            : base(eventLoad)
        {

        }

        private AccountBalance balance;
        protected override void DoLoadData()
        {
            balance = Singleton<APIUtil>.Instance.APIGetAccountBalanceSync(true);
        }

        /// <summary>
        /// Null until DoLoadData has run.
        /// </summary>
        public AccountBalance Balance
        {
            get { return balance; }
        }
    }
}
