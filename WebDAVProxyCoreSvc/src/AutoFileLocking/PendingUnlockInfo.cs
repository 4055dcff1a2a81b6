/*
 * Holds a server path, file name and last close time; the empty constructor leaves them all at
 * their defaults.
 */
using System;

namespace WebDAVProxyCoreSvc.AutoFileLocking
{
	public class PendingUnlockInfo
	{

		#region property
        public string			ServerPath;
		public string			FileName;
		public DateTime		LastCloseTime;
	
		#endregion
		
		public PendingUnlockInfo()
		{
			
		}
	}
}
