/*
 * Adapts the shared database provider to OLE DB. Parameters are positional '?' markers, and
 * pagination rewrites the SELECT with TOP and a NOT IN subquery. A '~'-relative connection setting
 * is expanded to a Jet data source under the application folder.
 */
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Text;

namespace RaltaNo.Configuration.Sql
{
    public class OleDbProvider : RaltaNo.Data.Sql.DbProvider
    {
        #region IDbProvider members

        /// <summary>
        /// Each call adds a new parameter, even for a repeated key, because OLE DB binds by
        /// position; the returned '?' must appear in the SQL in call order. Null becomes DBNull,
        /// and DateTime values get the Date type.
        /// </summary>
        public override string AppendDbParameter(string key, object obj, DbCommand cmd)
        {
            OleDbParameter param = new OleDbParameter();
            param.ParameterName = key;

            if (obj == null)
            {
                param.Value = DBNull.Value;
            }
            else
            {
                if (obj.GetType().Equals(typeof(DateTime)))
                {
                    param.OleDbType = OleDbType.Date;
                }
                param.Value = obj;
            }
            cmd.Parameters.Add(param);
            return "?";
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

            // An unqualified, unbracketed key is bracketed and lowercased, so "Id" becomes "[id]".
            if (pKey.IndexOf('.').Equals(-1) && !pKey.StartsWith("["))
            {
                pKey = string.Format("[{0}]", pKey.ToLower());
            }

            int wIndex = cmd.CommandText.IndexOf(" where ",
                StringComparison.OrdinalIgnoreCase);
            int oIndex = cmd.CommandText.LastIndexOf(" order ",
                StringComparison.OrdinalIgnoreCase);

            if (pIndex > 0)
            {
                // With pIndex 2 and pSize 10, the subquery skips the first 20 keys and TOP 10 then
                // returns rows 21 to 30.
                int newIndex = pSize * pIndex;
                if (oIndex == -1) { oIndex = query.Length; }
                if (wIndex > -1)
                {
                    // Text goes in at the later index first so wIndex still points at the right
                    // place; wIndex + 7 is just past " where ", and the added parentheses keep an
                    // OR in the condition from escaping the AND.
                    query.Insert(oIndex, string.Format(
                        " ) AND {0} NOT IN (SELECT TOP {1} {0} FROM {2} {3} )",
                            pKey, newIndex, tName, cmd.CommandText.Substring(wIndex)));
                    query.Insert(wIndex + 7, " (");
                    // The where clause's "?" values are given again for its copy in the subquery.
                    for (int i = 0, count = cmd.Parameters.Count; i < count; i++)
                        cmd.Parameters.Add(((ICloneable)cmd.Parameters[i]).Clone());
                }
                else
                {
                    query.Insert(oIndex, string.Format(
                        " WHERE {0} NOT IN (SELECT TOP {1} {0} FROM {2} {3})", pKey, newIndex, tName, cmd.CommandText.Substring(oIndex)));
                }
            }
            // TOP goes in last, at offset 6 just after SELECT, so it does not shift the indexes
            // used above.
            query.Insert(6, string.Format(" TOP {0}", pSize));
            cmd.CommandText = query.ToString();
            return cmd.CommandText;
        }

        public override string ConnectionString
        {
            get
            {
                string conStr = Provider.Attributes["conString"];
                // For "~/data/site.mdb" the path becomes the base directory plus "data\site.mdb",
                // with doubled backslashes collapsed to one.
                if (conStr.StartsWith("~"))
                {
                    string app_path = conStr.Replace("/", "\\").Trim(new char[]{'~'});
                    app_path = string.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, app_path).Replace("\\\\", "\\");
                    conStr = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=\"{0}\";Persist Security Info=True", app_path);
                }

                return conStr;
            }
        }

        public override DbConnection CreateConnection(string conString)
        {
            return new OleDbConnection(conString);
        }
        #endregion
    }
}
