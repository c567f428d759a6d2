// Stand-in for the CC4 service's client library: the data types the wrapper uses.
using System.Collections.Generic;
using System.Xml.Linq;

namespace ZenroLix.UserManager.Data
{
    public enum ObjectClass { Container, User }

    public static class PropertyNames
    {
        public static class User
        {
            public const string Name = "User.Name";
            public const string Server = "User.Server";
            public const string YearOfEntry = "User.YearOfEntry";
            public const string ProvisioningNumber = "User.ProvisioningNumber";
            public const string UniqueLearnerNumber = "User.UniqueLearnerNumber";
            public const string ProfilePath = "User.ProfilePath";
            public const string ParentOU = "User.ParentOU";
            public const string GUID = "User.GUID";
            public const string DXGUID = "User.DXGUID";
        }
    }

    public class AttributeValue
    {
        public object Value { get; set; }
    }

    public class AttributeCollection : Dictionary<string, AttributeValue>
    {
        public AttributeValue Create(string name)
        {
            AttributeValue attribute = new AttributeValue();
            this[name] = attribute;
            return attribute;
        }
    }

    public interface IUserProperties
    {
        AttributeCollection Attributes { get; }
    }

    public class UserProperties : IUserProperties
    {
        private readonly AttributeCollection attributes = new AttributeCollection();

        public UserProperties()
        {
        }

        internal UserProperties(XElement node)
        {
            Node = node;
        }

        /// <summary>
        /// The store element these properties were read from; searches start there.
        /// </summary>
        internal XElement Node { get; private set; }

        public AttributeCollection Attributes
        {
            get { return attributes; }
        }
    }

    public class SearchSpecification
    {
        public bool LookupSubfolders { get; set; }
        public IUserProperties RequiredProps { get; set; }
        public ObjectClass Type { get; set; }
        public IUserProperties LookupBase { get; set; }
    }

    public class ObjectDetails
    {
        public IUserProperties Props { get; set; }
    }
}
