/*
 * Opens one database of the provider file. Instance loads the file, takes the named entry, creates
 * the DbProvider type it names and hands it that entry. Sqler, Select, Insert and Update then each
 * wrap that same DbProvider in a new Sqler, so the builders share connection settings but not
 * their conditions.
 */
using System;
using RaltaNo.Common;
using RaltaNo.Data.Sql;

namespace RaltaNo.Data
{
    /// <summary>
    /// A database named in sqldata.xml, through the DbProvider that its entry names.
    /// </summary>
    public class DataProvider
    {
        public const string SqlDataFile = "~/App_Data/RaltaNo/sqldata.xml";

        private readonly DbProvider db;

        private DataProvider(DbProvider db)
        {
            this.db = db;
        }

        /// <summary>
        /// The default database of sqldata.xml.
        /// </summary>
        public static DataProvider Instance()
        {
            return Instance(null);
        }

        public static DataProvider Instance(string name)
        {
            ProviderConfiguration config = ProviderConfiguration.GetProviderFile(Utility.MapPath(SqlDataFile));
            // A null or empty name falls back to the parent's default attribute, and the file is
            // read again on every call.
            Provider provider = (Provider)config.Providers[string.IsNullOrEmpty(name) ? config.DefaultProvider : name];
            DbProvider db = (DbProvider)Activator.CreateInstance(Type.GetType(provider.Type, true));
            db.Provider = provider;
            return new DataProvider(db);
        }

        public ISqler Sqler()
        {
            return new Sqler(db);
        }

        public ISelecter Select()
        {
            return new Selecter(new Sqler(db));
        }

        public IInserter Insert()
        {
            return new Inserter(new Sqler(db));
        }

        public IUpdater Update()
        {
            return new Updater(new Sqler(db));
        }
    }
}
