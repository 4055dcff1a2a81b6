/*
 * Tunes how many parallel connections a transfer uses, from 1 to 4, based on the throughput it
 * reports. EstimateConnsNum receives the measured speed and, at most once per time window, probes
 * one more connection, confirms or abandons a running probe by comparing speed per connection, or
 * steps down when speed halves. Between windows it repeats the last answer. ReInitialize is the
 * error path: it drops one connection and holds that level for two minutes.
 */
using System;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using System.Collections.Concurrent;

namespace WebDAVProxyCore.Util
{
    public class DynaConcurrentConnMgr
    {
        const int maxConnNum = 4;

        /// <summary>
        /// currentConnsNum is the confirmed level and tryingConnsNum the level being probed; they
        /// differ only while a probe runs.
        /// </summary>
        int currentConnsNum = 1;
        int tryingConnsNum = 1;

        double speed; //average speed
        /// <summary>
        /// Milliseconds that must pass between evaluations: 5 s normally, gapInTesting (10 s) while
        /// a probe runs, and 2 minutes after ReInitialize.
        /// </summary>
        int testGap = 5000;
        int gapInTesting = 10000;
        /// <summary>
        /// MinValue makes the first call evaluate at once.
        /// </summary>
        DateTime dtLastEstimateTime = DateTime.MinValue;

        public DynaConcurrentConnMgr(int initConnNums)
        {
            currentConnsNum = initConnNums;
            tryingConnsNum = currentConnsNum;
        }

        public void ReInitialize()   //when error, this method will be called
        {
            if (currentConnsNum > 1)
            {
                currentConnsNum--;
            }
            if (currentConnsNum < 1)
            {
                currentConnsNum = 1;
            }
            tryingConnsNum = currentConnsNum;
            dtLastEstimateTime = DateTime.Now;

            testGap = 120000;    //after 2 minutes, start to add the number again
        }

        public int GetConcurrentConnsNum()
        {
            return this.currentConnsNum;
        }

        public int EstimateConnsNum(double newSpeed)
        {
            int retConnNum = currentConnsNum;
            lock (this)
            {
                DateTime dtNow = DateTime.Now;
                // Inside the window, the answer depends on whether a probe is running, which
                // testGap marks by equalling gapInTesting.
                if (dtNow.Subtract(dtLastEstimateTime).TotalMilliseconds < testGap)
                {
                    if (testGap == gapInTesting)   //when test next level
                    {
                        return tryingConnsNum;
                    }
                    else
                    {
                        return currentConnsNum;
                    }
                }
                testGap = 5000;

                if (tryingConnsNum != currentConnsNum)   //when test next level
                {
                    // Compares speed per connection. At 800 over 2 connections that is 400 each. A
                    // probe at 3 reaching 1200 (400 each, above 320) is kept. A probe reaching 540
                    // (180 each, below 200) drops the confirmed level to 1. Anything in between
                    // ends the probe and stays at 2.
                    double oldSpeed = this.speed / currentConnsNum;
                    double newSpeedOnce = newSpeed / tryingConnsNum;
                    if (newSpeedOnce > oldSpeed * 0.8)  //succeed in current level, continue to increase the testing
                    {
                        currentConnsNum = tryingConnsNum;
                        retConnNum = currentConnsNum;
                    }
                    else if (newSpeedOnce < oldSpeed * 0.5) //head to 2 in the new level
                    {
                        currentConnsNum--;

                        tryingConnsNum = currentConnsNum;
                        retConnNum = currentConnsNum;
                    }
                    else   //when between 0.5 and 0.8
                    {
                        tryingConnsNum = currentConnsNum;
                        retConnNum = currentConnsNum;
                    }
                }
                else if (newSpeed > this.speed * 0.8)   //speed upgrade 
                {
                    // If no probe is running and speed is above 80% of the last reading, one more
                    // connection is tried for a 10 s window. Since speed starts at 0, the first
                    // positive reading always starts a probe.
                    tryingConnsNum = currentConnsNum + 1;
                    retConnNum = tryingConnsNum;

                    testGap = gapInTesting;
                }
                else if (newSpeed < this.speed * 0.5)
                {
                    currentConnsNum--;  //decrease
                    tryingConnsNum = currentConnsNum;
                    retConnNum = currentConnsNum;
                }
                //else do nothing

                this.speed = newSpeed;
                // The new reading becomes the baseline for the next comparison.
                dtLastEstimateTime = dtNow;
            }

            // Clamps keep both the stored level and the returned count within 1 to 4, so a probe
            // started at 4 still returns 4.
            if (currentConnsNum < 1)
            {
                currentConnsNum = 1;
            }
            if (currentConnsNum > maxConnNum)
            {
                currentConnsNum = maxConnNum;
            }

            if (retConnNum < 1)
            {
                retConnNum = 1;
            }
            if (retConnNum > maxConnNum)
            {
                retConnNum = maxConnNum;
            }

            return retConnNum;
        }
    }
}
