using System.Collections.Specialized;

namespace RaltaNo.Data
{
    /// <summary>
    /// One entry of a provider file: its name, the type to create and all its attributes.
    /// </summary>
    public class Provider
    {
        private readonly string _Name;
        private readonly string _Type;
        private NameValueCollection _Attributes;

        public Provider(string name, string type, NameValueCollection attributes)
        {
            _Name = name;
            _Type = type;
            _Attributes = attributes;
        }

        public string Name
        {
            get { return _Name; }
        }

        /// <summary>
        /// Type name for Type.GetType.
        /// </summary>
        public string Type
        {
            get { return _Type; }
        }

        public NameValueCollection Attributes
        {
            get { return _Attributes; }
            set { _Attributes = value; }
        }
    }
}
