using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace EasyPDF.BusinessLogic
{
    /// <summary>
    /// Orders items by the text of one of their properties, with runs of digits compared as
    /// numbers, so "Bilag 2" comes before "Bilag 10".
    /// </summary>
    public class NaturalSortComparer : IComparer
    {
        private readonly bool ascending;
        private readonly string sortMemberPath;

        public NaturalSortComparer(bool ascending, string sortMemberPath)
        {
            this.ascending = ascending;
            this.sortMemberPath = sortMemberPath;
        }

        private string Key(object item)
        {
            object value = item?.GetType().GetProperty(sortMemberPath)?.GetValue(item);
            return Regex.Replace(value?.ToString() ?? "", @"\d+", m => m.Value.PadLeft(20, '0'));
        }

        public int Compare(object x, object y)
        {
            int order = string.Compare(Key(x), Key(y), StringComparison.CurrentCultureIgnoreCase);
            return ascending ? order : -order;
        }
    }
}
