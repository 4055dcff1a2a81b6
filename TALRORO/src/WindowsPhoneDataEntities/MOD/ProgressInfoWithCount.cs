/*
 * Extends ProgressInfo with a total count, a done count and a free-text state for reporting
 * progress. The values are plain stored fields with no change notification and no check that
 * DoneCount stays within TotalCount.
 */
using TALRORO.Common.Util;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class ProgressInfoWithCount : ProgressInfo
    {
        public ProgressInfoWithCount()
            : base()
        {
        }

        private long totalCount;
        public long TotalCount
        {
            get { return totalCount; }
            set { totalCount = value; }
        }

        private long doneCount;
        public long DoneCount
        {
            get { return doneCount; }
            set { doneCount = value; }
        }

        private string state = string.Empty;
        public string State
        {
            get { return state; }
            set { state = value; }
        }
    }


}
