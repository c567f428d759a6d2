using System;
using System.Collections.Generic;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// Orders the CSV rows by role, then by user name.
    /// </summary>
    public class ADChangeComparer : IComparer<UnifyUser>
    {
        public int Compare(UnifyUser x, UnifyUser y)
        {
            int result = x.Role.CompareTo(y.Role);
            if (result == 0)
            {
                result = string.Compare(x.UserName, y.UserName, StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }
    }
}
