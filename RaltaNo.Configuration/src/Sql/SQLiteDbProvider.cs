/*
 * Adapts the shared database provider to SQLite with named '@' parameters, LIMIT-based paging and
 * '~'-relative database file paths resolved against the application folder.
 */
using System;
using System.Data.Common;
using RaltaNo.Common;

namespace RaltaNo.Configuration.Sql
{
    public class SQLiteDbProvider : RaltaNo.Data.Sql.DbProvider
    {
        #region IDbProvider members

        public override string AppendDbParameter(String key, Object obj, DbCommand cmd)
        {
            // The '@' is always added, so keys must be passed without it; a key already on the
            // command keeps its first value, and the name is still returned.
            key = "@" + key;
            if (!cmd.Parameters.Contains(key))
            {
                DbParameter param = cmd.CreateParameter();
                param.ParameterName = key;

                if (obj == null)
                {
                    param.Value = DBNull.Value;
                }
                else
                {
                    param.Value = obj;
                }
                cmd.Parameters.Add(param);
            }
            return key;
        }

        public override string GetIdentityText(string tableName)
        {
            return string.Format("SELECT last_insert_rowid() FROM {0}", tableName);
        }

        public override string Prefixion
        {
            get { return ""; }
        }

        public override string GetPaginationText(string tName, int pIndex, int pSize, string pKey, DbCommand cmd)
        {

            int newIndex = pSize * pIndex;
            // LIMIT takes the offset, then the count: pIndex 2 and pSize 10 give "limit 20,10",
            // which is rows 21 to 30, so pIndex is zero-based.
            cmd.CommandText = string.Format("{0} limit {1},{2}", cmd.CommandText, newIndex, pSize);
            return cmd.CommandText;
        }

        public override string ConnectionString
        {
            get
            {
                string conStr = Provider.Attributes["conString"];
                // A leading '~' is replaced by the application base directory and wrapped in a
                // Data Source setting; other values pass through unchanged.
                if (conStr.StartsWith("~"))
                {
                    string app_path = conStr.Replace("/", "\\").Trim(new char[] { '~' });
                    app_path = string.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, app_path).Replace("\\\\", "\\");
                    conStr = string.Format("Data Source=\"{0}\"", app_path);
                }
                return conStr;

            }
            
        }


        public override DbConnection CreateConnection(string conString)
        {
            return new System.Data.SQLite.SQLiteConnection(conString);
        }
        #endregion


    }
}
