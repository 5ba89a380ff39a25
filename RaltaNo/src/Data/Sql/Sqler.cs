using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace RaltaNo.Data.Sql
{
    /// <summary>
    /// Runs SQL text in which {pfx} stands for the table prefix and {0}, {1}... for the values.
    /// </summary>
    public interface ISqler
    {
        object ExecuteScalar(string sql, params object[] values);

        /// <summary>
        /// Rows affected.
        /// </summary>
        int ExecuteNonQuery(string sql, params object[] values);

        DataTable ExecuteTable(string sql, params object[] values);

        /// <summary>
        /// The first row by column name; Count is 0 when there is none.
        /// </summary>
        Hashtable ExecuteSingle(string sql, params object[] values);
    }

    internal class Sqler : ISqler
    {
        internal readonly DbProvider Db;

        internal Sqler(DbProvider db)
        {
            Db = db;
        }

        /// <summary>
        /// A command on a new connection: {pfx} becomes the Prefixion and each {i} the placeholder
        /// that AppendDbParameter gives for values[i].
        /// </summary>
        internal DbCommand CreateCommand(string sql, object[] values)
        {
            DbCommand cmd = Db.CreateConnection(Db.ConnectionString).CreateCommand();
            cmd.CommandText = Regex.Replace(sql.Replace("{pfx}", Db.Prefixion), @"\{(\d+)\}",
                m => Db.AppendDbParameter("p" + cmd.Parameters.Count, values[int.Parse(m.Groups[1].Value)], cmd));
            return cmd;
        }

        internal T Run<T>(DbCommand cmd, Func<DbCommand, T> run)
        {
            using (DbConnection con = cmd.Connection)
            {
                con.Open();
                return run(cmd);
            }
        }

        internal DataTable ReadTable(DbCommand cmd)
        {
            return Run(cmd, c =>
            {
                DataTable table = new DataTable();
                using (DbDataReader reader = c.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    object[] row = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(row);
                        table.Rows.Add(row);
                    }
                }
                return table;
            });
        }

        /// <summary>
        /// The row's values by column name, leaving out the NULLs.
        /// </summary>
        internal static Hashtable ToHashtable(DataRow row)
        {
            Hashtable table = new Hashtable();
            foreach (DataColumn column in row.Table.Columns)
            {
                if (!(row[column] is DBNull))
                    table[column.ColumnName] = row[column];
            }
            return table;
        }

        public object ExecuteScalar(string sql, params object[] values)
        {
            object result = Run(CreateCommand(sql, values), c => c.ExecuteScalar());
            return result is DBNull ? null : result;
        }

        public int ExecuteNonQuery(string sql, params object[] values)
        {
            return Run(CreateCommand(sql, values), c => c.ExecuteNonQuery());
        }

        public DataTable ExecuteTable(string sql, params object[] values)
        {
            return ReadTable(CreateCommand(sql, values));
        }

        public Hashtable ExecuteSingle(string sql, params object[] values)
        {
            DataTable table = ExecuteTable(sql, values);
            return table.Rows.Count > 0 ? ToHashtable(table.Rows[0]) : new Hashtable();
        }
    }
}
