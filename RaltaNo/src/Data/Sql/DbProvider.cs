using System.Data.Common;
using RaltaNo.Data;

namespace RaltaNo.Data.Sql
{
    /// <summary>
    /// A database's own SQL: every command of ISqler, ISelecter, IInserter and IUpdater is built
    /// through these members.
    /// </summary>
    public abstract class DbProvider : ReferProvider
    {
        /// <summary>
        /// Adds the parameter key with value obj to cmd and returns its placeholder text.
        /// </summary>
        public abstract string AppendDbParameter(string key, object obj, DbCommand cmd);

        /// <summary>
        /// The table prefix that stands for {pfx}.
        /// </summary>
        public abstract string Prefixion { get; }

        public abstract string GetIdentityText(string tableName);

        /// <summary>
        /// Turns cmd's query into page pIndex (from 0) of pSize rows, keyed by pKey.
        /// </summary>
        public abstract string GetPaginationText(string tName, int pIndex, int pSize, string pKey, DbCommand cmd);

        public abstract string ConnectionString { get; }

        public abstract DbConnection CreateConnection(string conString);
    }
}
