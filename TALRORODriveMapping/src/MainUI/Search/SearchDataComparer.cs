/*
 * Orders FileItem objects for sorting by the key chosen at construction. The Name, InFolder and
 * Type keys each compare item names ordinally. Size converts the size strings to byte counts
 * before comparing, and the date keys use the dates' own CompareTo. A null on either side counts
 * as equal.
 */
using System;
using System.Collections.Generic;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping.MainUI.Search
{
    internal class SearchDataComparer : System.Collections.IComparer
    {
        private readonly CompareBy _compareBy;

        public SearchDataComparer(CompareBy compareBy)
        {
            this._compareBy = compareBy;
        }

        public int Compare(Object x, Object y)
        {
            if (x == null || y == null)
            {
                return 0;
            }

            FileItem fr1 = x as FileItem;
            FileItem fr2 = y as FileItem;
            switch (_compareBy)
            {
                case CompareBy.Name:
                    return String.Compare(fr1.Name, fr2.Name, StringComparison.Ordinal);
                case CompareBy.InFolder:
                    return String.Compare(fr1.Name, fr2.Name, StringComparison.Ordinal);
                case CompareBy.Type:
                    return String.Compare(fr1.Name, fr2.Name, StringComparison.Ordinal);
                case CompareBy.Size:
                    // Sizes are held as text, so comparing the strings directly would order by
                    // characters rather than magnitude.
                    long i1 = StringUtil.ConvertSizeToBytes(fr1.Size);
                    long i2 = StringUtil.ConvertSizeToBytes(fr2.Size);
                    return i1.CompareTo(i2);
                case CompareBy.DateModified:
                    return fr1.DateModified.CompareTo(fr2.DateModified);
                case CompareBy.DateCreated:
                    return fr1.DateCreated.CompareTo(fr2.DateCreated);
                case CompareBy.SearchType:
                    return String.Compare(fr1.SearchType, fr2.SearchType, StringComparison.Ordinal);
                default:
                    return 0;
            }
        }
    }
}
