/*
 * Represents a directory user as a leaf node and supplies its LDAP search filters and icons. Both
 * filters are built once in the static constructor. The tree icon is greyed for in-use users,
 * while the list view always uses the plain user icon.
 */
using System.Collections.Generic;

namespace ZenroLix.UnifyCSVExtractionTool
{
    internal class ADUser : ADLeaf
    {
        private static readonly string _containerFilter;
        private static readonly string _itemFilter;

        static ADUser()
        {
            // The container filter is built from the "user" and "person" classes with the flag set
            // to true; the item filter matches objectClass=user.
            _containerFilter = ADBase.BuildContainerSearch(new List<string> { "user", "person" }, true);
            _itemFilter = string.Format("(objectClass={0})", "user");
        }

        public static string ContainerFilter
        {
            get
            {
                return _containerFilter;
            }
        }

        public override int ImageIndex
        {
            get
            {
                // Greyed icon for a user already in use, plain icon otherwise.
                return (int)((InUse == true) ? ImageIndexes.UserGreyed : ImageIndexes.User);
            }
        }

        public override int ListViewImageIndex
        {
            get
            {
                // Ignores InUse, unlike ImageIndex.
                return (int)ImageIndexes.User;
            }
        }

        public static string ItemFilter
        {
            get
            {
                return _itemFilter;
            }
        }

        public override ADObjectType ObjectType
        {
            get
            {
                return ADObjectType.User;
            }
        }

        /// <summary>
        /// All values are passed unchanged to ADLeaf.
        /// </summary>
        public ADUser(string dn, string name, string cName)
            : base(dn, name, cName)
        {
        }
    }
}
