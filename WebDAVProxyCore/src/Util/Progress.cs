/*
 * Tracks progress and throughput for one transfer. Done accumulates block sizes, and Increase
 * takes a speed sample at most about every 200 ms, plus on the first block. The latest samples are
 * kept in a queue that GetSpeed and GetSpeedInDouble average, and GetRemainingTime divides the
 * remaining amount by that average. UploadFirstBlock should run before the first Increase, because
 * it sets the time the first sample is measured from.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace WebDAVProxyCore.Util
{
    public class Progress
    {
        /// <summary>
        /// The lock is static, so every Progress instance shares it.
        /// </summary>
        private static object locker = new object();
        private DateTime lastRequest = DateTime.MinValue;
        private ConcurrentQueue<double> conSpeed = new ConcurrentQueue<double>();
        public Action CurrentAct;
        public string Object;
        public long TotalSize;
        public long Done;
        private long lastDone;
        private double lastSpeed;
        private string message = null;

        public Progress(long _total)
        {
            TotalSize = _total;
        }

        public void UploadFirstBlock(bool delay = false)
        {
            if (delay)
            {
                // Backdating the start by 500 ms lowers the first sample. For example, a 1,000,000
                // block arriving 100 ms later gives 10,000,000/s without delay but about
                // 1,666,667/s with it.
                lastRequest = DateTime.Now.AddMilliseconds(-500);
                return;
            }
            lastRequest = DateTime.Now;
        }

        public void Increase(long blockSize)
        {
            lock (locker)
            {
                TimeSpan ts = DateTime.Now.Subtract(lastRequest);
                bool bUpdateSpeed = false;
                // These checks use Done before the block is added, so the first call always takes
                // a sample.
                if (Done == 0)
                    bUpdateSpeed = true;
                else if (Done == TotalSize)
                    bUpdateSpeed = true;
                else if (ts.TotalMilliseconds > 200)
                    bUpdateSpeed = true;
                Interlocked.Add(ref Done, blockSize);
                if (bUpdateSpeed)
                {
                    ts = DateTime.Now.Subtract(lastRequest);
                    // The sample covers only what arrived since the previous sample. For example,
                    // 65,536 more over 0.25 s gives 262,144 per second.
                    long size2 = Done - lastDone;
                    double speed;
                    if (size2 > 0)
                        speed = size2 / ts.TotalSeconds;
                    else
                        speed = 0;
                    // The oldest sample is dropped once there are more than 10, so the average
                    // covers at most 11 samples.
                    if (conSpeed.Count > 10)
                    {
                        double tmpSpeed;
                        conSpeed.TryDequeue(out tmpSpeed);
                    }
                    lastSpeed = speed;
                    conSpeed.Enqueue(speed);
                    lastRequest = DateTime.Now;
                    lastDone = Done;
                }
            }
        }

        public void Decrease(long blockSize)
        {
            // Only Done is rolled back; lastDone and the stored speed samples stay as they were.
            Interlocked.Add(ref Done, -1 * blockSize);
        }

        public string GetSpeed(string cached = "")
        {
            if (!string.IsNullOrEmpty(cached))
            {
                return "Cache";
            }
            else
            {
                long speed = 0;
                lock (locker)
                {
                    if (conSpeed.Count == 0)
                        speed = StringUtil.StrToLong(lastSpeed);
                    else
                        speed = StringUtil.StrToLong(conSpeed.Average());
                }
                // A finished transfer with no measured speed shows an empty string instead of
                // "0/s".
                if (speed == 0 && Done == TotalSize)
                    return "";
                return StringUtil.FormatSize(speed) + "/s";
            }
        }

        public double GetSpeedInDouble()
        {
            lock (locker)
            {
                if (conSpeed.Count == 0)
                    return lastSpeed;
                else
                    return conSpeed.Average();
            }
        }

        public long GetRemainingTime()
        {
            long remainingTime = 0;
            if (conSpeed.Count > 0)
                remainingTime = (long)((TotalSize - lastDone) / conSpeed.Average());
            else if (lastSpeed > 0)
                remainingTime = (long)((TotalSize - lastDone) / lastSpeed);
            return remainingTime;
        }

        public void GetMessage(string msg)
        {
            // This sets the same field as the Message setter.
            message = msg;
        }

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }

        public DateTime LastSendTime { get; set; }
    }
}
