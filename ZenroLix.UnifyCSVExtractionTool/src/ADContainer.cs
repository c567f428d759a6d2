/*
 * Loads the directory tree lazily. Populate runs once per container: it drops the placeholder
 * child, then searches one level under this container's DN for child containers and then for
 * users, adding a node for each. Each new container node gets its own placeholder and shares the
 * same DNS domain and in-use list.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Windows.Forms;
using ZenroLix.UnifyCSVExtractionTool.Common;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// A container whose child containers and users are read, one level down, on the first
    /// Populate. Until then its node holds one placeholder child, so that it shows an expander.
    /// </summary>
    internal class ADContainer : ADBase
    {
        private readonly string _dnsDomain;
        /// <summary>
        /// Passed by reference to every descendant. An exact, case-sensitive match of the full DN
        /// string marks an object InUse.
        /// </summary>
        private readonly List<string> _inUseDNs;
        /// <summary>
        /// Set before the searches, so every later call returns at once and the node is not
        /// refilled.
        /// </summary>
        private bool _populated;

        /// <summary>
        /// The name is the last part of the canonical name, or the DNS domain for the domain
        /// itself ("school.local/").
        /// </summary>
        public ADContainer(string dn, string dnsDomain, string cName, List<string> inUseDNs)
            : base(dn, GetName(cName, dnsDomain), cName)
        {
            _dnsDomain = dnsDomain;
            _inUseDNs = inUseDNs;
            InUse = inUseDNs.Contains(dn);
        }

        public override ADObjectType ObjectType
        {
            get
            {
                return ADObjectType.Container;
            }
        }

        public override int ImageIndex
        {
            get
            {
                return (int)(InUse ? ImageIndexes.FolderGreyed : ImageIndexes.Folder);
            }
        }

        public override int ListViewImageIndex
        {
            get
            {
                return (int)ImageIndexes.Folder;
            }
        }

        /// <summary>
        /// TreeNode stays null until CreateTreeNode has run on this object, so CreateTreeNode must
        /// come first.
        /// </summary>
        public override void Populate()
        {
            if (_populated)
            {
                return;
            }
            _populated = true;
            TreeNode.Nodes.Clear();

            foreach (SearchResult sr in FindChildren(ADUser.ContainerFilter))
            {
                // Child DNs get the server prefix back, matching the "host:port/DN" form of DN.
                AddChild(new ADContainer(GetChildDN(sr), _dnsDomain, ADHelper.GetStringAttribute(sr, ADConstants.AttrCanonicalName), _inUseDNs));
            }
            foreach (SearchResult sr in FindChildren(ADUser.ItemFilter))
            {
                ADUser user = new ADUser(GetChildDN(sr), ADHelper.GetStringAttribute(sr, ADConstants.AttrName), ADHelper.GetStringAttribute(sr, ADConstants.AttrCanonicalName));
                // Set before AddChild, because CreateTreeNode reads ImageIndex once and the node
                // keeps that image.
                user.InUse = _inUseDNs.Contains(user.DN);
                AddChild(user);
            }
        }

        private void AddChild(ADBase child)
        {
            TreeNode childNode = child.CreateTreeNode();
            if (child is ADContainer)
            {
                // An empty child makes the node show an expander; Populate clears it on the first
                // fill.
                childNode.Nodes.Add(new TreeNode());
            }
            TreeNode.Nodes.Add(childNode);
        }

        private static string GetChildDN(SearchResult sr)
        {
            return ADHelper.GetServerPath(ADHelper.GetStringAttribute(sr, ADConstants.AttrDistinguishedName));
        }

        private List<SearchResult> FindChildren(string filter)
        {
            List<SearchResult> children = new List<SearchResult>();
            // DN already holds the server, so this addresses the container itself; OneLevel
            // returns only its direct children.
            using (DirectoryEntry entry = new DirectoryEntry(string.Format(ADConstants.LDAPRootPath, DN)))
            using (DirectorySearcher searcher = new DirectorySearcher(entry, filter, new string[] { ADConstants.AttrName, ADConstants.AttrDistinguishedName, ADConstants.AttrCanonicalName }, SearchScope.OneLevel))
            using (SearchResultCollection results = searcher.FindAll())
            {
                foreach (SearchResult sr in results)
                {
                    children.Add(sr);
                }
            }
            return children;
        }

        private static string GetName(string cName, string dnsDomain)
        {
            // "school.local/Staff/Year 7" gives "Year 7". "school.local/" leaves an empty tail, so
            // the DNS domain is used. With no '/', the whole name is kept.
            string name = cName.Substring(cName.LastIndexOf('/') + 1);
            return string.IsNullOrEmpty(name) ? dnsDomain : name;
        }
    }
}
