using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ZenroLix.UnifyCSVExtractionTool.Common;
using ZenroLix.UnifyCSVExtractionTool.Properties;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// Directory look-ups. Every path names the directory server of the settings, so the DN that
    /// the tree and the extract keep reads "host:port/DN".
    /// </summary>
    internal static class ADHelper
    {
        /// <summary>
        /// The domain's root, from the root DSE's defaultNamingContext.
        /// </summary>
        public static DirectoryEntry RootDirectoryEntry
        {
            get
            {
                return new DirectoryEntry(GetLDAPPath(GetRootDSEAttribute(ADConstants.AttrDefaultNamingContext)));
            }
        }

        /// <summary>
        /// The domain's DNS name, from its crossRef in the configuration naming context; empty when
        /// there is none.
        /// </summary>
        public static string DefaultDNSDomain
        {
            get
            {
                string filter = string.Format(ADConstants.SrchDNSDomain, GetRootDSEAttribute(ADConstants.AttrDefaultNamingContext));
                SearchResult crossRef = FindOne(GetRootDSEAttribute(ADConstants.AttrConfigurationNamingContext), filter, SearchScope.Subtree, ADConstants.AttrDNSRoot);
                return crossRef == null ? string.Empty : GetStringAttribute(crossRef, ADConstants.AttrDNSRoot);
            }
        }

        /// <summary>
        /// "host:port/DN" for a DN of the configured directory server.
        /// </summary>
        public static string GetServerPath(string dn)
        {
            return Settings.Default.DirectoryServer + "/" + dn;
        }

        public static string GetLDAPPath(string dn)
        {
            return string.Format(ADConstants.LDAPRootPath, GetServerPath(dn));
        }

        public static string GetRootDSEAttribute(string name)
        {
            // A path with the server and no DN reads the root DSE.
            using (DirectoryEntry rootDSE = new DirectoryEntry(string.Format(ADConstants.LDAPRootPath, Settings.Default.DirectoryServer)))
            {
                return rootDSE.Properties[name].Value.ToString();
            }
        }

        public static SearchResult FindOne(string dn, string filter, SearchScope scope, params string[] properties)
        {
            using (DirectoryEntry entry = new DirectoryEntry(GetLDAPPath(dn)))
            using (DirectorySearcher searcher = new DirectorySearcher(entry, filter, properties, scope))
            {
                return searcher.FindOne();
            }
        }

        /// <summary>
        /// Every value of the attribute as text; none when the result lacks it.
        /// </summary>
        public static List<string> GetStringAttributes(SearchResult sr, string name)
        {
            ResultPropertyValueCollection values = sr.Properties[name];
            return values == null ? new List<string>() : values.Cast<object>().Select(v => v.ToString()).ToList();
        }

        public static string GetStringAttribute(SearchResult sr, string name)
        {
            return GetStringAttributes(sr, name).FirstOrDefault() ?? string.Empty;
        }

        public static int GetIntAttribute(SearchResult sr, string name)
        {
            string value = GetStringAttribute(sr, name);
            return string.IsNullOrEmpty(value) ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// The GUID as text, whether the directory gives its bytes or its text.
        /// </summary>
        public static string GetGUIDAttribute(SearchResult sr, string name)
        {
            ResultPropertyValueCollection values = sr.Properties[name];
            if (values == null || values.Count == 0)
            {
                return string.Empty;
            }
            byte[] bytes = values[0] as byte[];
            return bytes != null ? new Guid(bytes).ToString() : values[0].ToString();
        }

        /// <summary>
        /// True when the user's memberOf holds the group's DN.
        /// </summary>
        public static bool IsMemberOf(SearchResult sr, string groupDN)
        {
            return GetStringAttributes(sr, "memberOf").Any(dn => string.Equals(dn, groupDN, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when the user belongs to the named group through nested groups: the user's groups,
        /// their groups, and so on.
        /// </summary>
        public static bool IsMemberOfRecursive(string adSearchPath, string userName, string groupName)
        {
            SearchResult user;
            using (DirectoryEntry entry = new DirectoryEntry(string.Format(ADConstants.LDAPRootPath, adSearchPath)))
            using (DirectorySearcher searcher = new DirectorySearcher(entry, string.Format("(&(objectCategory=user)(sAMAccountName={0}))", userName), new string[] { "memberOf" }))
            {
                user = searcher.FindOne();
            }
            if (user == null)
            {
                return false;
            }

            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Queue<string> groups = new Queue<string>(GetStringAttributes(user, "memberOf"));
            while (groups.Count > 0)
            {
                string groupDN = groups.Dequeue();
                if (!visited.Add(groupDN))
                {
                    continue;
                }
                SearchResult group = FindOne(groupDN, "(objectCategory=group)", SearchScope.Base, ADConstants.AttrName, "memberOf");
                if (group == null)
                {
                    continue;
                }
                if (string.Equals(GetStringAttribute(group, ADConstants.AttrName), groupName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                GetStringAttributes(group, "memberOf").ForEach(groups.Enqueue);
            }
            return false;
        }
    }
}
