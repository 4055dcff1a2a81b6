/*
 * Orders FileItem objects by size through the non-generic IComparer, smaller sizes first.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TALRORO.DriveMapping.MainUI.Search
{
    public class SizeComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            FileItem file1 = x as FileItem;

            FileItem file2 = y as FileItem;

            // Size is converted to a byte count first, so items compare by magnitude rather than
            // by the text of Size.
            long bytes1 = Code.StringUtil.ConvertSizeToBytes(file1.Size);
            long bytes2 = Code.StringUtil.ConvertSizeToBytes(file2.Size);

            return bytes1.CompareTo(bytes2);
        }
    }
}
