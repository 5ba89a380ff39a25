using System.Collections;
using System.Collections.Specialized;
using System.Xml;

namespace RaltaNo.Data
{
    /// <summary>
    /// A provider file: each child element of the root (or of the root's element named by the
    /// group) is a Provider, named by its "name" attribute, created as its "type" attribute says;
    /// the "default" attribute of that parent names the default provider.
    /// </summary>
    public class ProviderConfiguration
    {
        private readonly Hashtable _Providers = new Hashtable();
        private string _DefaultProvider;

        public IDictionary Providers
        {
            get { return _Providers; }
        }

        public string DefaultProvider
        {
            get { return _DefaultProvider; }
        }

        public static ProviderConfiguration GetProviderFile(string path)
        {
            return GetProviderFile(path, null);
        }

        public static ProviderConfiguration GetProviderFile(string path, string group)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement parent = string.IsNullOrEmpty(group) ? doc.DocumentElement : doc.DocumentElement[group];
            ProviderConfiguration config = new ProviderConfiguration();
            config._DefaultProvider = parent.GetAttribute("default");
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null || !element.HasAttribute("name"))
                    continue;
                NameValueCollection attributes = new NameValueCollection();
                foreach (XmlAttribute attribute in element.Attributes)
                    attributes[attribute.Name] = attribute.Value;
                string name = element.GetAttribute("name");
                config._Providers[name] = new Provider(name, element.GetAttribute("type"), attributes);
            }
            return config;
        }
    }
}
