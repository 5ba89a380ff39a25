/*
 * Adapts the shared database provider to SQL Server with named '@' parameters and SELECT
 * @@IDENTITY. Paging stores the keys of earlier pages in a table variable and excludes them from a
 * TOP query.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;

namespace RaltaNo.Configuration.Sql
{
    /// <summary>
    /// MSSQL 的操作类
    /// </summary>
    public class SqlProvider : RaltaNo.Data.Sql.DbProvider
    {
        #region IDbProvider members

        public override string AppendDbParameter(string key, object obj, DbCommand cmd)
        {
            SqlParameter param;
            // The '@' is added only when missing, and an empty key throws because key[0] is read
            // first. A repeated key keeps its first value.
            if (key[0] != '@') { key = "@" + key; }
            if (!cmd.Parameters.Contains(key))
            {
                param = new SqlParameter();
                param.ParameterName = key;

                if (obj == null)
                {
                    param.Value = DBNull.Value;
                }
                else
                {
                    if (obj.GetType().Equals(typeof(DateTime)))
                    {
                        param.DbType = System.Data.DbType.DateTime;
                        // DateTime.MinValue is stored as NULL, so the default date counts as no
                        // value.
                        if (Convert.ToDateTime(obj) == DateTime.MinValue)
                        {
                            obj = DBNull.Value;
                        }
                    }
                    param.Value = obj;
                }
                cmd.Parameters.Add(param);
            }
            return key;
        }

        public override string Prefixion
        {
            get { return ""; }
        }

        public override string GetIdentityText(string tableName)
        {
            return "SELECT @@IDENTITY";
        }

        public override string GetPaginationText(string tName, int pIndex, int pSize, string pKey, DbCommand cmd)
        {
            StringBuilder query = new StringBuilder(cmd.CommandText);
            // TOP is inserted at offset 6, after SELECT, before the where and order indexes are
            // taken, so both indexes refer to the rewritten text.
            query.Insert(6, string.Format(" TOP {0}", pSize));

            if (pKey.IndexOf('.').Equals(-1) && !pKey.StartsWith("["))
            {
                pKey = string.Format("[{0}]", pKey.ToLower());
            }

            cmd.CommandText = query.ToString();

            int wIndex = cmd.CommandText.IndexOf(" where ",
                StringComparison.OrdinalIgnoreCase);
            int oIndex = cmd.CommandText.LastIndexOf(" order ",
                StringComparison.OrdinalIgnoreCase);

            if (pIndex > 0)
            {
                int newIndex = pSize * pIndex;
                // A table-qualified key such as "Employee.Username" names the temp column "Username".
                string tKey = pKey.Substring(pKey.LastIndexOf('.') + 1);
                // Unqualified keys are prefixed with the table name so the outer comparison refers
                // to the queried table, as in "Users.[id]".
                string cKey = pKey.IndexOf('.').Equals(-1) ? tName + "." + pKey : pKey;
                StringBuilder tmpdb =new StringBuilder();
                // The batch first fills a table variable with the first pSize * pIndex keys, using
                // the same where and order text; key values are held as nvarchar(100).
                tmpdb.AppendFormat("declare @tbltemp table( {0} nvarchar(100)) \n INSERT INTO @tbltemp({0})",tKey);
                tmpdb.AppendFormat(" SELECT TOP {2} {0} FROM {1} ",pKey, tName,newIndex);
               
                if (oIndex == -1) { oIndex = query.Length; }
                if (wIndex > -1)
                {
                    // The copied where clause reuses the same named parameters, so, unlike
                    // positional markers, no parameters need to be added.
                    tmpdb.Append(cmd.CommandText.Substring(wIndex));
                    query.Insert(wIndex + 7, " (");
                   
                    // Inserting " (" at wIndex + 7 shifted the order clause right by two, hence
                    // oIndex + 2. With pIndex 2 and pSize 10, the first 20 keys are excluded and
                    // TOP 10 returns rows 21 to 30.
                    query.Insert(oIndex +2, string.Format(
    ") AND  NOT Exists(SELECT 1 FROM @tbltemp t WHere t.{0} = {1})", tKey, cKey));
                }
                else
                {
                    tmpdb.Append(cmd.CommandText.Substring(oIndex));
                    query.Insert(oIndex, string.Format(
                        " WHERE  NOT Exists(SELECT 1 FROM @tbltemp t WHere t.{0} = {1})", tKey, cKey));
                }

                tmpdb.AppendLine();
                // The table-variable batch goes in front of the SELECT, so the command runs as one
                // batch.
                query.Insert(0, tmpdb.ToString());
            }
                cmd.CommandText = query.ToString();
                return cmd.CommandText;
        }

        public override string ConnectionString
        {
            get { return Provider.Attributes["conString"]; }
        }

        #endregion

        #region 建立 DbConnection
        public override System.Data.Common.DbConnection CreateConnection(string conString)
        {
            return new System.Data.SqlClient.SqlConnection(conString);
        }
        #endregion
    }
}
