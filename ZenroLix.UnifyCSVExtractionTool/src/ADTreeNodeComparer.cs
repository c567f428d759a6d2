/*
 * Orders tree nodes by kind, then by text in the current culture, ignoring case.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// Sorts the tree: containers before leaves, then by name.
    /// </summary>
    internal class ADTreeNodeComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            TreeNode first = (TreeNode)x;
            TreeNode second = (TreeNode)y;
            // false sorts before true, so nodes whose Tag is not an ADLeaf, placeholders included,
            // come first.
            int result = (first.Tag is ADLeaf).CompareTo(second.Tag is ADLeaf);
            if (result == 0)
            {
                result = string.Compare(first.Text, second.Text, StringComparison.CurrentCultureIgnoreCase);
            }
            return result;
        }
    }
}
