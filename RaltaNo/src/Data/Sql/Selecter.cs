/*
 * Builds and runs SELECTs. A Selecter keeps one Where tree and one Sequence for its life, and each
 * ExecuteSingle, Execute or Count<T> sets the table from the type name, renders WHERE with values
 * numbered from 0, and passes the text to Sqler, which swaps in {pfx} and the placeholders. Rows
 * come back as a DataTable and are copied into new T objects by property name.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace RaltaNo.Data.Sql
{
    public enum OrderView
    {
        Asc,
        Desc
    }

    /// <summary>
    /// ORDER BY fields, in the order given.
    /// </summary>
    public class Sequence
    {
        private readonly List<string> fields = new List<string>();

        public Sequence Order(string field, OrderView view)
        {
            fields.Add(field + (view == OrderView.Desc ? " DESC" : " ASC"));
            return this;
        }

        internal string ToOrderBy()
        {
            // Fields are joined in the order Order was called, so Order("A", Desc).Order("B", Asc)
            // gives " ORDER BY A DESC,B ASC".
            return fields.Count > 0 ? " ORDER BY " + string.Join(",", fields) : string.Empty;
        }
    }

    /// <summary>
    /// A query of the table named as T.
    /// </summary>
    public interface ISelecter
    {
        IConstraint Where { get; }

        Sequence Sequence { get; }

        /// <summary>
        /// The first row, or an empty new T when there is none.
        /// </summary>
        T ExecuteSingle<T>() where T : new();

        /// <summary>
        /// The page of limit rows from row start, through the provider's GetPaginationText.
        /// </summary>
        List<T> Execute<T>(int limit, int start, string pKey) where T : new();

        int Count<T>();

        /// <summary>
        /// Count of the table last queried.
        /// </summary>
        int Count();
    }

    internal class Selecter : ISelecter
    {
        private readonly Sqler sqler;
        private readonly Constraint where = new Constraint();
        private readonly Sequence sequence = new Sequence();
        private string table;

        internal Selecter(Sqler sqler)
        {
            this.sqler = sqler;
        }

        public IConstraint Where
        {
            get { return where; }
        }

        public Sequence Sequence
        {
            get { return sequence; }
        }

        private DbCommand CreateCommand(string columns, bool ordered)
        {
            List<object> values = new List<object>();
            string sql = "SELECT " + columns + " FROM {pfx}" + table + where.ToWhere(values) + (ordered ? sequence.ToOrderBy() : string.Empty);
            return sqler.CreateCommand(sql, values.ToArray());
        }

        private static List<T> ToList<T>(DataTable data) where T : new()
        {
            List<T> list = new List<T>();
            foreach (DataRow row in data.Rows)
            {
                T item = new T();
                // Columns with no matching writable property are skipped and NULL columns are left
                // out, so those properties keep their defaults.
                Reflection.SetProperty(item, Sqler.ToHashtable(row));
                list.Add(item);
            }
            return list;
        }

        public T ExecuteSingle<T>() where T : new()
        {
            table = typeof(T).Name;
            List<T> list = ToList<T>(sqler.ReadTable(CreateCommand("*", true)));
            return list.Count > 0 ? list[0] : new T();
        }

        public List<T> Execute<T>(int limit, int start, string pKey) where T : new()
        {
            table = typeof(T).Name;
            DbCommand cmd = CreateCommand("*", true);
            // The page index is start / limit in integer division, so start 2 with limit 2 gives
            // page 1. The returned text is not used; rows are read from cmd as the provider leaves
            // it.
            sqler.Db.GetPaginationText(sqler.Db.Prefixion + table, start / limit, limit, pKey, cmd);
            return ToList<T>(sqler.ReadTable(cmd));
        }

        public int Count<T>()
        {
            table = typeof(T).Name;
            return Count();
        }

        public int Count()
        {
            // Count drops ORDER BY but keeps Where, so it can follow an Execute on the same
            // selecter. Convert.ToInt32 accepts whichever integer type the scalar comes back as.
            return System.Convert.ToInt32(sqler.Run(CreateCommand("COUNT(*)", false), c => c.ExecuteScalar()));
        }
    }
}
