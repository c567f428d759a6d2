using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Windows.Forms;
using ZenroLix.UnifyCSVExtractionTool.Common;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// A directory object shown in ADTreeView. DN is "host:port/DN", as ADHelper builds it.
    /// </summary>
    internal abstract class ADBase
    {
        private TreeNode _treeNode;

        protected ADBase(string dn, string name, string cName)
        {
            DN = dn;
            Name = name;
            CanonicalName = cName;
        }

        public string DN { get; private set; }

        public string Name { get; private set; }

        public string CanonicalName { get; private set; }

        /// <summary>
        /// Drawn after the name in ExtraTextColor when set.
        /// </summary>
        public string ExtraText { get; set; }

        public bool InUse { get; set; }

        public abstract ADObjectType ObjectType { get; }

        public abstract int ImageIndex { get; }

        public abstract int ListViewImageIndex { get; }

        /// <summary>
        /// The node made by CreateTreeNode, which Populate fills.
        /// </summary>
        protected TreeNode TreeNode
        {
            get
            {
                return _treeNode;
            }
        }

        public TreeNode CreateTreeNode()
        {
            string text = string.IsNullOrEmpty(ExtraText) ? Name : string.Format(Strings.ExtraTextFormat, Name, ExtraText);
            _treeNode = new TreeNode(text, ImageIndex, ImageIndex);
            _treeNode.Name = DN;
            _treeNode.Tag = this;
            return _treeNode;
        }

        public abstract void Populate();

        /// <summary>
        /// A filter matching the classes that the schema lets hold any of the given classes. With
        /// includeSuperiorsOfSuperiors, the classes that can hold those are added too, and so on,
        /// so that every level of the way down to such a container matches.
        /// </summary>
        public static string BuildContainerSearch(List<string> classes, bool includeSuperiorsOfSuperiors)
        {
            string schemaNamingContext = ADHelper.GetRootDSEAttribute(ADConstants.AttrSchemaNamingContext);
            List<string> superiors = new List<string>();
            HashSet<string> read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Queue<string> pending = new Queue<string>(classes);
            while (pending.Count > 0)
            {
                string className = pending.Dequeue();
                if (!read.Add(className))
                {
                    continue;
                }

                string filter = string.Format("(&{0}({1}={2}))", string.Format(ADConstants.SrchObjectClass, "classSchema"), ADConstants.AttrLDAPDisplayName, className);
                SearchResult classSchema = ADHelper.FindOne(schemaNamingContext, filter, SearchScope.Subtree, ADConstants.AttrPossSuperiors, ADConstants.AttrSystemPossSuperiors);
                if (classSchema == null)
                {
                    continue;
                }

                foreach (string superior in ADHelper.GetStringAttributes(classSchema, ADConstants.AttrPossSuperiors).Concat(ADHelper.GetStringAttributes(classSchema, ADConstants.AttrSystemPossSuperiors)))
                {
                    if (!superiors.Contains(superior, StringComparer.OrdinalIgnoreCase))
                    {
                        superiors.Add(superior);
                        if (includeSuperiorsOfSuperiors)
                        {
                            pending.Enqueue(superior);
                        }
                    }
                }
            }

            return "(|" + string.Concat(superiors.Select(s => string.Format(ADConstants.SrchObjectClass, s))) + ")";
        }
    }
}
