/*
 * Sort comparer for Syncfusion grids that reports every pair of objects as equal, so it imposes no
 * ordering of its own; SortDirection only stores whatever value is assigned.
 */
using Syncfusion.Data;
using System.Collections.Generic;
using System.ComponentModel;

namespace EasyPDF.Helpers
{
    public class NoComparerSfGrid : IComparer<object>, Syncfusion.Data.ISortDirection
    {
        private ListSortDirection _SortDirection;

        public int Compare(object x, object y)
        {
            return 0;
        }

        public ListSortDirection SortDirection
        {
            get
            {
                return _SortDirection;
            }
            set
            {
                _SortDirection = value;
            }
        }
    }
}
