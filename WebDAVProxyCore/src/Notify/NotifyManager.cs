/*
 * Routes commands and transfer notifications from the proxy to connected notify clients, kept
 * either in a broadcast list or in a dictionary keyed by SSID. Register and RegisterWithSSID wire
 * each client's remote-close and stop-transfer events: a stop request is looked up by transfer
 * item ID in a shared handler dictionary that transfer code fills through
 * RegisterStopTransferHandler. Send and SendAsync reach only list clients, while SendwithAnswer
 * and SendAsyncWithSSID reach only dictionary clients. The progress and error helpers build
 * TransferItem messages and always dispatch through the shared Instance, whichever object they are
 * called on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DataContract;
using DataContract.Command;
using TALRORO.Common.Util;
using WebDAVProxyCore.Util;
using LogUtil = WebDAVProxyCore.Util.LogUtil;
using StringUtil = TALRORO.Common.Util.StringUtil;

namespace WebDAVProxyCore.Notify
{
  public  class NotifyManager
    {

        /// <summary>
        /// Lazily creates the shared instance with a second null check inside the lock, so two
        /// threads racing past the first check still create only one object.
        /// </summary>
        public static NotifyManager Instance
        {
            get
            {
                if (notifyManager == null)
                {
                    lock (locker)
                    {
                        if (notifyManager == null)
                        {
                            notifyManager = new NotifyManager();
                        }
                    }

                }
                return notifyManager;
            }
        }
    
        private static NotifyManager notifyManager = null;
        private static Object locker = new Object();
        /// <summary>
        /// Broadcast targets; every read or write locks on the list itself.
        /// </summary>
        private List<NotifyClient> subscriber = new List<NotifyClient>();
        private ConcurrentDictionary<string,NotifyClient> subscriberDic = new ConcurrentDictionary<string, NotifyClient>();

        /// <summary>
        /// Maps a transfer item ID to the callback that stops that transfer; a client's stop
        /// request is dropped when no entry matches.
        /// </summary>
        private ConcurrentDictionary<string, Action<StopTransfer>> stopTransferHander = new ConcurrentDictionary<string, Action<StopTransfer>>();

        public NotifyManager()
        { }

        /// <summary>
        /// Adds the client to the broadcast list; registering the same client twice gives two
        /// entries and two event subscriptions.
        /// </summary>
        public void Register(NotifyClient client)
        {
            try
            {
                lock (subscriber) { subscriber.Add(client); }
                // Removes the client from the list once its remote side closes, so later
                // broadcasts skip it.
                client.RemoteClosedHandler += () =>
                    {
                        lock (subscriber) { subscriber.Remove(client); }
                    };
                client.StopTransferHandler += (stopTransfer) =>
                    {
                        string transferItemID = stopTransfer.TransferItemID;
                        var action = default(Action<StopTransfer>);
                        if (stopTransferHander.TryGetValue(transferItemID, out action) && action != null)
                        {
                            action(stopTransfer);
                        }
                    };

            }
            catch (Exception ex)
            {
                LogUtil.LogError("NotifyManager/Register: " + ex.Message + "---" + ex.StackTrace);
            }

        }

        /// <summary>
        /// Clients registered here go only into subscriberDic, so Send and SendAsync never reach
        /// them.
        /// </summary>
        public void RegisterWithSSID(string ssid,NotifyClient client)
        {
            try
            {

                // Only logs on close; the dictionary entry stays until another client registers
                // with the same SSID.
                client.RemoteClosedHandler += () =>
                {
                    string logstr = "Target SSID:" + ssid + " is removed.";
                    LogUtil.LogInfo(logstr);
                };
                client.StopTransferHandler += (stopTransfer) =>
                    {
                        string transferItemID = stopTransfer.TransferItemID;
                        var action = default(Action<StopTransfer>);
                        if (stopTransferHander.TryGetValue(transferItemID, out action) && action != null)
                        {
                            action(stopTransfer);
                        }
                    };

                lock (this)
                {
                    NotifyClient notifyClient;
                    // A second registration for an existing SSID replaces the stored client
                    // instead of adding one, so each SSID holds at most one client.
                    if (!subscriberDic.TryGetValue(ssid,out notifyClient))
                    {
                        subscriberDic.TryAdd(ssid, client);
                        LogUtil.LogInfo(string.Format("New NotifyClient is added {0}, ssid={1}", client, ssid));
                    }
                    else
                    {
                        subscriberDic[ssid]=client;
                        LogUtil.LogInfo(string.Format("NotifyClient is update to {0}, ssid={1}", client, ssid));
                    }
                }
              
            }
            catch (Exception ex)
            {
                LogUtil.LogError("NotifyManager/Register: " + ex.Message + "---" + ex.StackTrace);
            }

        }

        /// <summary>
        /// Send command with answer.
        /// </summary>
        public CommandBase SendwithAnswer(CommandBase command, string ssID, int timeout)
        {
            NotifyClient notifyClient;
            // Lookup uses the dictionary's default ordinal, case-sensitive comparison, unlike
            // SendAsyncWithSSID.
            if (subscriberDic.TryGetValue(ssID,out notifyClient))
            {
                return notifyClient.SendMessageWithAnswer(command, command.SesID, timeout);
            }
            LogUtil.LogError("NotifyManager, ssID-notifyClient is null, ssID=" + ssID);
            // Callers get null both when no client is registered for the SSID and must handle it.
            return null;
        }

        /// <summary>
        /// Only send command
        /// </summary>
        public void Send(CommandBase command)
        {
            List<NotifyClient> snapshot;
            // Copies the list under the lock so a close event removing a client during sending
            // cannot break the loop.
            lock (subscriber) { snapshot = subscriber.ToList(); }
            // No exception handling here, so a failure on one client stops delivery to the rest
            // and reaches the caller.
            foreach (var item in snapshot)
            {
                item.SendMessage(command);
            }
        }
        public void SendAsync(CommandBase command)
        {
            try
            {
                List<NotifyClient> snapshot;
                lock (subscriber) { snapshot = subscriber.ToList(); }
                // An exception from one client is logged below but still skips every client after
                // it.
                foreach (var item in snapshot)
                {
                    item.SendMessageAsync(command);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("NotifyManager/SendAsync: " + ex.Message + "---" + ex.StackTrace);
            }
        }
        public void SendAsyncWithSSID(string ssid,CommandBase command)
        {
            try
            {
                // Scans every entry and compares case-insensitively, so "ABC" and "abc" would both
                // receive the command.
                foreach (var item in subscriberDic)
                {
                    if (String.Compare(item.Key, ssid, StringComparison.OrdinalIgnoreCase)==0)
                    {
                        item.Value.SendMessageAsync(command);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("NotifyManager ===> SendAsyncWithSSID: " + ex.Message + "---" + ex.StackTrace);
            }
        }
        public void RegisterStopTransferHandler(string transferID, Action<StopTransfer> actStopHandler)
        {
            // TryAdd keeps the first handler for an ID; registering again with the same ID leaves
            // the old handler in place.
            stopTransferHander.TryAdd(transferID, actStopHandler);
        }
        public void UnregisterStopTransferHandler(string transferID)
        {
            var action = default(Action<StopTransfer>);
            stopTransferHander.TryRemove(transferID, out action);
        }
        public void StopAllTransfers()
        {
            // Iterates a copy of the keys so entries can be removed during the loop.
            foreach (var item in stopTransferHander.Keys.ToList())
            {
                var action = default(Action<StopTransfer>);
                // Removing before invoking means a handler fires once even if another thread races
                // the same ID.
                if (stopTransferHander.TryRemove(item, out action))
                {
                    // Each handler's exception is logged separately so one failing stop does not
                    // block the others.
                    try
                    {
                        if (action != null)
                        {
                            action(new StopTransfer() { TransferItemID = item, TransStopAct = StopAction.Stop }); }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError("NotifyManager/StopAllTransfers: " + ex.Message + "---" + ex.StackTrace);
                    }
                }
            }

        }

     

        // Add Transfer Item

        public void UpdateProgress(Progress progress, string winSSID, string filepath, string uploadID)
        {

            // Add to client side to see
            if (progress.TotalSize == 0) { return; }
            // Progress with TotalSize 0 returned above, so nothing is reported for it.
            var item = new TransferItem();
            item.Action = TransferAction.Upload;
            item.Status = 0;
            item.TransferItemID = uploadID;
            item.ObjSize = progress.TotalSize;
            item.ObjDoneSize = progress.Done;
            item.ObjPath = filepath;
            if (progress.TotalSize == 0)
            {
                item.Precentage = 100;
            }
            else
            {
                // Multiplying by 1d forces floating-point division: Done 250 over TotalSize 1000
                // gives 0.25, which passes through StrToDouble with 0 and is then scaled by 100.
                item.Precentage = (StringUtil.StrToDouble((progress.Done*1d / progress.TotalSize),0)) * 100;
            }
            item.Speed = progress.GetSpeed("");
            item.Message = progress.Message;
            item.RemainingTime = progress.GetRemainingTime();
            item.TransferTime = progress.LastSendTime;
            // Sent only to clients whose SSID matches winSSID, ignoring case.
            NotifyManager.Instance.SendAsyncWithSSID(winSSID, item);
        }

        public void SendNotification(TransferAction action, double precentage, string actionID, string filepath, string message,string winSSID)
        {
            var item = new TransferItem();
            item.Action = action;
            item.Status = 0;
            item.TransferItemID = actionID;
            // Sizes stay zero because this message carries only a caller-given percentage, not
            // byte counts.
            item.ObjSize = 0;
            item.ObjDoneSize = 0;
            item.ObjPath = filepath;
            item.Precentage = precentage;
            item.Speed = "";
            // An empty or null message leaves the item's Message at its default.
            if (!string.IsNullOrEmpty(message))
            {
                item.Message = message;
            }

            NotifyManager.Instance.SendAsyncWithSSID(winSSID, item);
        }

        public void SendErrorNotification(TransferAction action, string titile,string errorInDetail,string winSSID)
        {
            var item = new TransferItem();
            item.Action = action;
            item.Status = 0;
            // A random ID is used because error messages belong to no tracked transfer, which
            // keeps separate errors from sharing an ID.
            item.TransferItemID = StringUtil.GetRandomString(1000);
            item.ObjSize = 0;
            item.ObjDoneSize = 0;
            item.ObjPath = "";
            // The title travels in ObjName and the details in Message, with the percentage fixed
            // at 100.
            item.ObjName = titile;
            item.Precentage = 100;
            item.Speed = "";
            item.Message = errorInDetail;


            NotifyManager.Instance.SendAsyncWithSSID(winSSID, item);
        }

    }
}
