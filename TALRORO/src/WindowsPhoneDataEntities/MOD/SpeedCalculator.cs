/*
 * Estimates transfer speed and remaining time from block sizes reported as a transfer proceeds.
 * Increase adds each block to the done total and, when a sample is due, divides bytes since the
 * previous sample by elapsed seconds and queues the result. GetSpeed, GetSpeedInDouble and
 * GetRemainingTime read a weighted average of the queue, falling back to the last sample when it
 * is empty.
 */
using System.Collections.Concurrent;
using System;
using System.Linq;
using System.Threading;
using TALRORO.Common.Util;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class SpeedCalculator
    {
        /// <summary>
        /// Starts just over 200 ms in the past, so the interval test in Increase already passes
        /// before UploadFirstBlock resets the clock.
        /// </summary>
        DateTime lastRequest = DateTime.Now.AddMilliseconds(-201);
        long lastDone = 0;
        double lastSpeed = 0;

        long TotalSize = 0;
        long Done = 0;

        public DateTime LastSendTime { get; set; }
        ConcurrentQueue<double> conSpeed = new ConcurrentQueue<double>();

        public SpeedCalculator(long _total)
        {
            TotalSize = _total;
        }

        public void UploadFirstBlock()
        {
            lastRequest = DateTime.Now;
        }

        public void Increase(long blockSize)
        {
            var span = DateTime.Now.Subtract(lastRequest);
            bool needUpdate = false;
            // Done is read before the block is added, so a call while nothing is done yet, or when
            // the total was already reached, forces a sample.
            if (Done == 0)
            {
                needUpdate = true;
            }
            else if (Done == TotalSize)
            {
                needUpdate = true;
            }
            else if (span.TotalMilliseconds > 200)
            {
                needUpdate = true;
            }


            Interlocked.Add(ref Done, blockSize);

            if (needUpdate)
            {
                // Elapsed time is taken again after the add; e.g. 60,000 bytes since the last
                // sample over 0.3 s gives a sample of 200,000 bytes per second.
                span = DateTime.Now.Subtract(lastRequest);
                var blockdone = Done - lastDone;
                double temp = 0;
                if (blockdone > 0)
                {
                    temp = blockdone / span.TotalSeconds;
                }
                else
                {
                    temp = 0;
                }

                // Dropping the oldest entry only when more than ten are queued leaves at most
                // eleven samples after this enqueue.
                if (conSpeed.Count > 10)
                {
                    double dequeue;
                    conSpeed.TryDequeue(out dequeue);
                }

                lastSpeed = temp;
                conSpeed.Enqueue(temp);
                lastRequest = DateTime.Now;
                lastDone = Done;
            }
        }

        public void Decrease(long blockSize)
        {
            Interlocked.Add(ref Done, -1 * blockSize);
        }

        public string GetSpeed()
        {
            if (conSpeed.Count == 0)
            {
                return StringUtil.FormatSize(StringUtil.StrToLong(lastSpeed), "B") + "/S";
            }
            else
            {
                return StringUtil.FormatSize(StringUtil.StrToLong(GetAverageSpeedValue()), "B") + "/S";
            }
        }

        private double GetAverageSpeedValue()
        {
            // Walks samples oldest first with weights 0.4, 0.24, 0.144 and so on, each 0.4 of what
            // is left, with no division by the weight sum; e.g. samples 100 and 200 give 100*0.4 +
            // 200*0.24 = 88.
            int i = 1;
            float totalpercent = 1;
            double total = 0;
            foreach (var a in conSpeed.ToList())
            {
                float percent = totalpercent * 0.4f;
                total += a * percent;
                i++;
                totalpercent -= percent;
            }
            return total;
        }

        public double GetSpeedInDouble()
        {
            if (conSpeed.Count == 0)
            {
                return lastSpeed;
            }
            else
            {
                return GetAverageSpeedValue();
            }
        }

        /// <summary>
        /// Uses lastDone, not Done, so bytes since the last sample are counted as remaining. With a
        /// zero average speed, the double division gives infinity or NaN before the cast to long;
        /// with no samples and no speed yet, zero is returned.
        /// </summary>
        public long GetRemainingTime()
        {
            long remaing = 0;
            if (conSpeed.Count > 0)
            {
                remaing = (long)((TotalSize - lastDone) / GetAverageSpeedValue());
            }
            else if (lastSpeed > 0)
            {
                remaing = (long)((TotalSize - lastDone) / lastSpeed);
            }
            return remaing;
        }
    }
}
