// Stand-in for the CC4 service's client library: searches the XML store of the local site.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ZenroLix.UserManager.Data;

namespace ZenroLix.UserManager.Infrastructure
{
    internal class UserManagerProxy : IUserManagerProxy
    {
        private XDocument store;

        /// <summary>
        /// The store lists Container elements, each with a NetPath and holding User elements and
        /// further Containers; a user's attributes are named as in PropertyNames.
        /// </summary>
        public UserManagerProxy(string path)
        {
            store = XDocument.Load(path);
        }

        public IList<IUserProperties> GetContainer(List<string> netPaths)
        {
            return store.Descendants(ObjectClass.Container.ToString())
                .Where(c => netPaths.Contains((string)c.Attribute("NetPath")))
                .Select(c => (IUserProperties)new UserProperties(c))
                .ToList();
        }

        public IEnumerable<IUserProperties> Search(SearchSpecification searchSpec)
        {
            return Find(searchSpec).Select(o => o.Props);
        }

        public IEnumerable<ObjectDetails> SearchObjects(SearchSpecification searchSpec)
        {
            return Find(searchSpec);
        }

        /// <summary>
        /// Objects of the requested type under the base, each with the required attributes filled
        /// in from the store; an attribute the store lacks stays without a value.
        /// </summary>
        private List<ObjectDetails> Find(SearchSpecification searchSpec)
        {
            XElement lookupBase = ((UserProperties)searchSpec.LookupBase).Node;
            string type = searchSpec.Type.ToString();
            IEnumerable<XElement> found = searchSpec.LookupSubfolders ? lookupBase.Descendants(type) : lookupBase.Elements(type);

            List<ObjectDetails> details = new List<ObjectDetails>();
            foreach (XElement element in found)
            {
                UserProperties props = new UserProperties(element);
                foreach (string name in searchSpec.RequiredProps.Attributes.Keys)
                {
                    props.Attributes.Create(name).Value = (string)element.Attribute(name);
                }
                details.Add(new ObjectDetails { Props = props });
            }
            return details;
        }

        public void Dispose()
        {
            store = null;
        }
    }
}
