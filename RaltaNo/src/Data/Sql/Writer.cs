/*
 * Turns objects into INSERT and UPDATE commands. Column names come from public properties, values
 * travel as {i} placeholders that Sqler turns into parameters, and each command runs through
 * Sqler.ExecuteNonQuery on its own connection.
 */
using System.Collections.Generic;
using System.Reflection;

namespace RaltaNo.Data.Sql
{
    /// <summary>
    /// Inserts objects into the table named as their type, one column a public property.
    /// </summary>
    public interface IInserter
    {
        int Execute<T>(T[] items);
    }

    internal class Inserter : IInserter
    {
        private readonly Sqler sqler;

        internal Inserter(Sqler sqler)
        {
            this.sqler = sqler;
        }

        public int Execute<T>(T[] items)
        {
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            List<string> columns = new List<string>();
            List<string> places = new List<string>();
            foreach (PropertyInfo property in properties)
            {
                places.Add("{" + columns.Count + "}");
                columns.Add(property.Name);
            }
            // The doubled braces leave a literal {pfx}. For properties A and B of Employee the
            // text is "INSERT INTO {pfx}Employee (A,B) VALUES ({0},{1})", built once and reused
            // for every item.
            string sql = string.Format("INSERT INTO {{pfx}}{0} ({1}) VALUES ({2})", typeof(T).Name, string.Join(",", columns), string.Join(",", places));
            int rows = 0;
            foreach (T item in items)
            {
                object[] values = new object[properties.Length];
                for (int i = 0; i < properties.Length; i++)
                    values[i] = properties[i].GetValue(item, null);
                // One command runs per item and the counts are summed, so an empty array runs
                // nothing and gives 0.
                rows += sqler.ExecuteNonQuery(sql, values);
            }
            return rows;
        }
    }

    /// <summary>
    /// Updates the named fields of the rows that Where selects in the table named as obj's type.
    /// </summary>
    public interface IUpdater
    {
        IConstraint Where { get; }

        /// <summary>
        /// Rows affected.
        /// </summary>
        int Execute(object obj, params string[] fields);
    }

    internal class Updater : IUpdater
    {
        private readonly Sqler sqler;
        private readonly Constraint where = new Constraint();

        internal Updater(Sqler sqler)
        {
            this.sqler = sqler;
        }

        public IConstraint Where
        {
            get { return where; }
        }

        public int Execute(object obj, params string[] fields)
        {
            List<object> values = new List<object>();
            List<string> sets = new List<string>();
            foreach (string field in fields)
            {
                sets.Add(field + "={" + values.Count + "}");
                values.Add(obj.GetType().GetProperty(field).GetValue(obj, null));
            }
            string sql = "UPDATE {pfx}" + obj.GetType().Name + " SET " + string.Join(",", sets);
            // SET values take {0} to {n-1} first and ToWhere numbers on from values.Count, so with
            // the one field Mobile a Where of Username={0} renders as Username={1}. With no Where,
            // every row of the table is updated.
            sql += where.ToWhere(values);
            return sqler.ExecuteNonQuery(sql, values.ToArray());
        }
    }
}
