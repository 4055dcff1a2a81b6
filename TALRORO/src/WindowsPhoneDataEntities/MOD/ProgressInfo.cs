/*
 * Tracks progress of a sized operation: a total, a running done count that may be advanced from
 * other threads, a cancel flag and the name of the current item. When built with a total, a
 * SpeedCalculator receives the same increments and supplies speed and remaining time; built
 * without one, those report N/A and 0.
 */
using TALRORO.Common.Util;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class ProgressInfo
    {
        /// <summary>
        /// Public and left null by the parameterless constructor, so each reader here checks for
        /// null first.
        /// </summary>
        public SpeedCalculator speedCalculator;
        bool bIscancel;
        long totalSize;
        //可以被cancel的线程写
        long doneSize;
        string currObjName;

        public ProgressInfo()
        {}

        /// <summary>
        /// The total and the calculator start from the same size; later changes to TotalSize only
        /// update the field here.
        /// </summary>
        public ProgressInfo(long _totalSize)
        {
            totalSize = _totalSize;  
            speedCalculator = new SpeedCalculator(_totalSize);               
        }
        
        public bool bIsCancel
        {
            get
            {
                return bIscancel;
            }
            set
            {
                bIscancel = value;
            }
        }

        public long TotalSize
        {
            get { return this.totalSize; }
            set { this.totalSize = value; }
        }

        public long DoneSize
        {
            get { return this.doneSize; }
            set { this.doneSize = value; }
        }
        public void IncreaseDoneSize(long done)
        {
            // Interlocked.Add keeps concurrent increments from being lost, while the DoneSize
            // getter and setter are plain reads and writes.
            System.Threading.Interlocked.Add(ref doneSize, done);
            if(speedCalculator !=null)
            {
                speedCalculator.Increase(done);
            }
            
        }

        public long DoneThisTime
        {
            get;
            set;
        }
        
        public float Precent
        {
            get 
            {
                if (TotalSize == 0)
                {
                    return 0;
                }
                // Yields a fraction, not a percentage: 250 done of 1000 gives 0.25. A zero total
                // returns 0 instead of dividing by zero.
                return (float)(DoneSize * 1.0f / TotalSize * 1.0);
            }
        }

        public string Speed
        {
            get 
            {
                if (speedCalculator == null)
                {
                    return "N/A";
                }
                return speedCalculator.GetSpeed(); 
            }
        }

        public long RemainingTime
        {
            get 
            {
                if (speedCalculator == null)
                {
                    return 0;
                }
                return speedCalculator.GetRemainingTime(); 
            }
        }

        public string CurrObjName
        {
            get
            {
                return currObjName;
            }

            set
            {
                currObjName = value;
            }
        }

        public string DoneSizeToString
        { 
            get
            {
                return DoneSize.ToString();
            }
        }
        public string TotalSizeToString
        {
            get
            {
                return TotalSize.ToString();
            }
        }
    }
}
