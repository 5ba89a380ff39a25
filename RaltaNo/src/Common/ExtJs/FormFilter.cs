/*
 * Turns the filter fields that an ExtJS grid posts, keyed as filter[i][field],
 * filter[i][data][type], filter[i][data][comparison] and filter[i][data][value], into query
 * conditions. The constructor copies the form. GetFilter finds the first slot that names a field
 * and removes that slot's keys from the copy, so each later call for the same field returns the
 * next slot. The append methods rely on this to read a second bound for numeric and date ranges.
 * Conditions go either into SQL text with numbered {n} placeholders plus a parameter list, or into
 * an IConstraint through And and Or calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using RaltaNo.Data.Sql;

namespace RaltaNo.Common.ExtJs
{
    /// <summary>
    /// 处理ExtJS Grid 中传递字段的格式化
    /// </summary>
    public class FormFilter
    {
        /// <summary>
        /// Working copy of the posted form; GetFilter removes consumed keys from it, so results for
        /// the same field depend on how many times it was already asked for.
        /// </summary>
        private NameValueCollection Form;
        /// <summary>
        /// Slot count taken at construction; GetFilter scans filter[0] to filter[Number-1], which
        /// covers every index because each filter slot adds at least one key.
        /// </summary>
        private int Number = 0;
        /// <summary>
        /// 从请求中得到表单
        /// </summary>
        public FormFilter(NameValueCollection form)
        {
            // Copies the entries into a new collection with initial capacity 4, so the removals in
            // GetFilter never touch the caller's collection.
            Form = new NameValueCollection(4, form);
            Number = Form.Count;
        }
        /// <summary>
        /// 得到条件构造
        /// </summary>
        public Filter GetFilter(string field)
        {
            Filter filter = new Filter();
            filter.Field = field;
            // The loop stops at the first match; if no slot names the field, the returned Filter
            // has only Field set and a null Value, which every caller treats as no condition.
            for (int i = 0; i < Number; i++)
            {
                string name = string.Format("filter[{0}][field]", i);
                // String == is ordinal and case-sensitive; a slot already consumed has no field
                // key left, so Form[name] is null and no longer matches.
                if (Form[name] == field)
                {
                    // Removing all four keys of the matched slot lets a second call for the same
                    // field reach the next slot, e.g. slot 0 "Price gt 10" and then slot 1 "Price
                    // lt 50".
                    Form.Remove(name);
                    name = string.Format("filter[{0}][data][type]", i);
                    filter.TypeName = Form[name];
                    Form.Remove(name);
                    name = string.Format("filter[{0}][data][comparison]", i);
                    filter.Comparison = Form[name];
                    Form.Remove(name);
                    name = string.Format("filter[{0}][data][value]", i);
                    filter.Value = Form[name];
                    Form.Remove(name);
                    break;
                }
            }
            return filter;
        }
        /// <summary>
        /// 对表单进行筛选操作
        /// </summary>
        public void AppendFilterToCon(string field, IConstraint con, DbOperator oper)
        {
            // Uses the caller's operator whatever the posted type or comparison, and passes the
            // value as the raw string; an empty or missing value adds nothing.
            Filter filter = GetFilter(field);
            if (!string.IsNullOrEmpty(filter.Value))
            {
                con.And(filter.Field, oper, filter.Value);
            }
        }
        /// <summary>
        /// 添加条件到Sql查询中依次替换%s表达式
        /// </summary>
        /// <param name="field">字段名</param>
        /// <param name="sb">查询中的语句</param>
        /// <param name="olist">参数列表</param>
        public void AppendFilterToSqlScript(string field, StringBuilder sb, List<object> olist)
        {
            Filter filter = GetFilter(field);
            // An empty value or an unmatched field appends nothing; an unknown type also appends
            // nothing, though its slot has still been consumed.
            if (!string.IsNullOrEmpty(filter.Value))
            {
                switch (filter.TypeName)
                {
                    case "list":
                        bool isList = false;
                        // Each non-empty comma-separated item becomes one equality: the first
                        // opens an AND group and the rest join it with OR, so "a,,b" with an empty
                        // olist gives "AND (F={0} OR F={1} ) " and parameters [a, b].
                        Utility.Each(filter.Value.Split(','), delegate(string item)
                        {
                            if (!string.IsNullOrEmpty(item))
                            {
                                if (isList)
                                {
                                    // The placeholder number is olist.Count read before the Add
                                    // below, so text and parameter indices stay aligned; every
                                    // branch must append first and add second.
                                    sb.AppendFormat("OR {0}={{{1}}} ", filter.Field, olist.Count);
                                }
                                else
                                {
                                    sb.AppendFormat("AND ({0}={{{1}}} ", filter.Field, olist.Count);
                                    isList = true;
                                }
                                olist.Add(item);
                            }
                        });
                        // The group is closed only if it was opened, so a value made only of
                        // commas writes nothing.
                        if (isList)
                            sb.Append(") ");
                        break;
                    case "numeric":
                        // Convert.ToDecimal throws FormatException on text that is not a number in
                        // the current culture.
                        decimal value1 = Convert.ToDecimal(filter.Value);
                        // "eq" gives equality, "gt" gives an inclusive >=, and any other
                        // comparison gives an inclusive <=.
                        if (filter.Comparison == "eq")
                        {
                            sb.AppendFormat("AND {0}={{{1}}} ", filter.Field, olist.Count);
                            olist.Add(value1);
                        }
                        else
                        {
                            if (filter.Comparison == "gt")
                            {
                                sb.AppendFormat("AND  {0}>={{{1}}} ", filter.Field, olist.Count);
                                olist.Add(value1);
                            }
                            else
                            {
                                sb.AppendFormat("AND  {0}<={{{1}}} ", filter.Field, olist.Count);
                                olist.Add(value1);
                            }
                            // A range posts two slots for the same field, so a second lookup reads
                            // the other bound; "gt 10" then "lt 50" with an empty olist gives "AND
                            // F>={0} AND  F<={1} " and parameters [10, 50].
                            filter = GetFilter(field);
                            if (!string.IsNullOrEmpty(filter.Value))
                            {
                                value1 = Convert.ToDecimal(filter.Value);
                                if (filter.Comparison == "gt")
                                {
                                    sb.AppendFormat("AND  {0}>={{{1}}} ", filter.Field, olist.Count);
                                    olist.Add(value1);
                                }
                                else
                                {
                                    sb.AppendFormat("AND  {0}<={{{1}}} ", filter.Field, olist.Count);
                                    olist.Add(value1);
                                }
                            }
                        }
                        break;
                    case "radio":
                        sb.AppendFormat("AND  {0}={{{1}}} ", filter.Field, olist.Count);
                        olist.Add(filter.Value);
                        break;
                    case "string":
                        // The literal value NULL matches rows whose field equals the empty string
                        // instead of using LIKE.
                        if (filter.Value == "NULL")
                        {
                            sb.AppendFormat("AND {0} = {{{1}}} ", filter.Field, olist.Count);
                            olist.Add(string.Empty);
                        }
                        else
                        {
                            sb.AppendFormat("AND  {0} LIKE {{{1}}} ", filter.Field, olist.Count);
                            // Any other value is trimmed and wrapped in %, so it matches anywhere
                            // in the field: " ab " becomes "%ab%".
                            olist.Add(string.Format("%{0}%", filter.Value.Trim()));
                        }
                        break;
                    case "date":
                        // Convert.ToDateTime throws FormatException on text it cannot read as a
                        // date.
                        DateTime value2 = Convert.ToDateTime(filter.Value);
                        if (filter.Comparison == "eq")
                        {
                            // For "eq" on a midnight value D, rows from D through D plus one day
                            // match, both ends inclusive, which covers that whole day.
                            sb.AppendFormat("AND  {0} >= {{{1}}} ", filter.Field, olist.Count);
                            olist.Add(value2);
                            sb.AppendFormat("AND  {0} <= {{{1}}} ", filter.Field, olist.Count);
                            olist.Add(value2.AddDays(1));
                        }
                        else
                        {
                            if (filter.Comparison == "gt")
                            {
                                sb.AppendFormat("AND  {0} >= {{{1}}} ", filter.Field, olist.Count);
                                olist.Add(value2);
                            }
                            else
                            {
                                // This first upper bound is moved one day later, so a midnight
                                // date still takes in that day.
                                sb.AppendFormat("AND  {0} <= {{{1}}} ", filter.Field, olist.Count);
                                olist.Add(value2.AddDays(1));
                            }
                            filter = GetFilter(field);
                            if (!string.IsNullOrEmpty(filter.Value))
                            {
                                value2 = Convert.ToDateTime(filter.Value);
                                if (filter.Comparison == "gt")
                                {
                                    sb.AppendFormat("AND  {0} >= {{{1}}} ", filter.Field, olist.Count);
                                    olist.Add(value2);
                                }
                                else
                                {
                                    sb.AppendFormat("AND  {0} <= {{{1}}} ", filter.Field, olist.Count);
                                    olist.Add(value2);
                                }
                            }
                        }
                        break;
                    case "boolean":
                        sb.AppendFormat("AND  {0}={{{1}}} ", filter.Field, olist.Count);
                        // Only the exact lowercase text "true" yields true; any other value
                        // becomes false.
                        olist.Add(filter.Value == "true");
                        break;
                }
            }
        }

        /// <summary>
        /// 添加条件到Sql查询
        /// </summary>
        /// <param name="field">字段名</param>
        /// <param name="con">查询条件</param>
        public void AppendFilterToCon(string field, IConstraint con)
        {
            Filter filter = GetFilter(field);
            if (!string.IsNullOrEmpty(filter.Value))
            {
                // Follows AppendFilterToSqlScript case by case, but builds conditions through the
                // constraint and passes typed values instead of numbered placeholders.
                switch (filter.TypeName)
                {
                    case "list":
                        // The first item is joined with And, and the remaining items are joined
                        // with Or onto the constraint that this And returned.
                        IConstraint con2 = null;
                        Utility.Each(filter.Value.Split(','), delegate(string item)
                        {
                            if (!string.IsNullOrEmpty(item))
                            {
                                if (con2 != null)
                                    con2.Or(filter.Field, DbOperator.EQ, item);
                                else
                                    con2 = con.And(filter.Field, DbOperator.EQ, item);
                            }
                        });
                        break;
                    case "numeric":
                        decimal value1 = Convert.ToDecimal(filter.Value);
                        if (filter.Comparison == "eq")
                        {
                            con.And(filter.Field, DbOperator.EQ, value1);
                        }
                        else
                        {
                            if (filter.Comparison == "gt")
                                con.And(filter.Field, DbOperator.GE, value1);
                            else
                                con.And(filter.Field, DbOperator.LE, value1);
                            filter = GetFilter(field);
                            if (!string.IsNullOrEmpty(filter.Value))
                            {
                                value1 = Convert.ToDecimal(filter.Value);
                                if (filter.Comparison == "gt")
                                    con.And(filter.Field, DbOperator.GE, value1);
                                else
                                    con.And(filter.Field, DbOperator.LE, value1);
                            }
                        }
                        break;
                    case "radio":
                        con.And(filter.Field, DbOperator.EQ, filter.Value);
                        break;
                    case "string":
                        if (filter.Value == "NULL")
                        {
                            // This And overload takes expression text with its own placeholder:
                            // for field F it passes "F ={0}" with the empty string as the value.
                            con.And(string.Format("{0} ={{0}}", filter.Field), string.Empty);
                        }
                        else
                        {
                            con.And(filter.Field, DbOperator.Like, string.Format("%{0}%", filter.Value.Trim()));
                        }
                        break;
                    case "date":
                        DateTime value2 = Convert.ToDateTime(filter.Value);
                        if (filter.Comparison == "eq")
                        {
                            con.And(filter.Field, DbOperator.GE, value2);
                            con.And(filter.Field, DbOperator.LE, value2.AddDays(1));
                        }
                        else
                        {
                            if (filter.Comparison == "gt")
                                con.And(filter.Field, DbOperator.GE, value2);
                            else
                                con.And(filter.Field, DbOperator.LE, value2);
                            filter = GetFilter(field);
                            if (!string.IsNullOrEmpty(filter.Value))
                            {
                                value2 = Convert.ToDateTime(filter.Value);
                                if (filter.Comparison == "gt")
                                    con.And(filter.Field, DbOperator.GE, value2);
                                else
                                    con.And(filter.Field, DbOperator.LE, value2);
                            }
                        }
                        break;
                    case "boolean":
                        con.And(filter.Field, DbOperator.EQ, filter.Value == "true");
                        break;
                }
            }
        }
    }
}
