/*
 * Builds one shared 16 by 16 ImageList on first use, with a blank bitmap for each ImageIndexes
 * value, keyed by its name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// Images of the tree, one for each ImageIndexes value; blank placeholders.
    /// </summary>
    internal static class ImageLists
    {
        private static ImageList _smallList;

        public static ImageList SmallList
        {
            get
            {
                if (_smallList == null)
                {
                    _smallList = new ImageList();
                    _smallList.ImageSize = new Size(16, 16);
                    // Enum.GetValues gives values in ascending order, so an int cast of a value
                    // matches its position only while the values run from 0 without gaps.
                    foreach (ImageIndexes index in Enum.GetValues(typeof(ImageIndexes)))
                    {
                        _smallList.Images.Add(index.ToString(), new Bitmap(16, 16));
                    }
                }
                return _smallList;
            }
        }
    }
}
