namespace RaltaNo.Data
{
    /// <summary>
    /// An object created from a provider file entry, which it is handed as Provider.
    /// </summary>
    public class ReferProvider
    {
        private Provider _Provider;

        public Provider Provider
        {
            get { return _Provider; }
            set { _Provider = value; }
        }
    }
}
