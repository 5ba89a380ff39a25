using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RaltaNo.Data.Sql
{
    public enum DbOperator
    {
        Equal,
        Like,
        GE,
        LE,
        EQ = Equal
    }

    /// <summary>
    /// A WHERE condition. And and Or add a condition to this one and return the one they add, so
    /// that con.And(a).Or(b) gives "(a OR b)"; on the root, And(x) then Or(y) gives "x OR y".
    /// </summary>
    public interface IConstraint
    {
        IConstraint And(string field, DbOperator oper, object value);

        IConstraint Or(string field, DbOperator oper, object value);

        /// <summary>
        /// Raw condition text whose {0}, {1}... take the values.
        /// </summary>
        IConstraint And(string sql, params object[] values);
    }

    internal class Constraint : IConstraint
    {
        private static readonly string[] Operators = { "=", " LIKE ", ">=", "<=" };

        /// <summary>
        /// This condition's text with its own {0}...; null on the root.
        /// </summary>
        private readonly string text;
        private readonly object[] values;
        private readonly List<KeyValuePair<string, Constraint>> items = new List<KeyValuePair<string, Constraint>>();

        internal Constraint() { }

        private Constraint(string text, object[] values)
        {
            this.text = text;
            this.values = values;
        }

        public IConstraint And(string field, DbOperator oper, object value)
        {
            return Add(" AND ", field + Operators[(int)oper] + "{0}", value);
        }

        public IConstraint Or(string field, DbOperator oper, object value)
        {
            return Add(" OR ", field + Operators[(int)oper] + "{0}", value);
        }

        public IConstraint And(string sql, params object[] values)
        {
            return Add(" AND ", sql, values);
        }

        private IConstraint Add(string join, string sql, params object[] values)
        {
            Constraint con = new Constraint(sql, values);
            items.Add(new KeyValuePair<string, Constraint>(join, con));
            return con;
        }

        /// <summary>
        /// " WHERE ..." with {i} numbered on from the values already in list, or "" without
        /// conditions.
        /// </summary>
        internal string ToWhere(List<object> list)
        {
            StringBuilder sb = new StringBuilder();
            Render(sb, list);
            return sb.Length > 0 ? " WHERE " + sb : string.Empty;
        }

        private void Render(StringBuilder sb, List<object> list)
        {
            bool group = text != null && items.Count > 0;
            if (group)
                sb.Append('(');
            if (text != null)
            {
                sb.Append(Regex.Replace(text, @"\{(\d+)\}", m => "{" + (list.Count + int.Parse(m.Groups[1].Value)) + "}"));
                list.AddRange(values);
            }
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0 || text != null)
                    sb.Append(items[i].Key);
                items[i].Value.Render(sb, list);
            }
            if (group)
                sb.Append(')');
        }
    }
}
