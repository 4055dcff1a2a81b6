/*
 * Wraps another IComparer and swaps the arguments, so a sort using it runs in the opposite order:
 * where the original puts a before b, this puts b first.
 */
using System.Collections.Generic;

namespace TALRORO.DriveMapping.MainUI.Search
{
    public class ReverseComparer : System.Collections.IComparer
    {
        private readonly System.Collections.IComparer _originalComparer;

        public ReverseComparer(System.Collections.IComparer originalComparer)
        {
            _originalComparer = originalComparer;
        }

        public int Compare(object x, object y)
        {
            return _originalComparer.Compare(y, x);
        }
    }
}
