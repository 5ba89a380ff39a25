/*
 * Writes JSON by recursion. Serialize picks a branch by the value's runtime type, SerializeObject
 * writes a string-keyed Hashtable as an object whose members come back through Serialize, and
 * SerializeString quotes and escapes text. Dictionaries, DataTables and plain objects are all
 * first turned into Hashtables, so member order follows the Hashtable and not the source.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace RaltaNo.Data.Serialization
{
    /// <summary>
    /// JSON text of dictionaries, strings, booleans, numbers, null, Guids, dates, lists, DataTables
    /// (rows as objects) and other objects (their public properties).
    /// </summary>
    public static class JsonSerializer
    {
        public static string Serialize(object obj)
        {
            StringBuilder sb = new StringBuilder();
            Serialize(obj, sb);
            return sb.ToString();
        }

        public static void Serialize(object obj, StringBuilder sb)
        {
            // The branch order matters: DBNull, string, char, DateTime, Enum and bool are all
            // IConvertible, and strings and dictionaries are IEnumerable, so each must be caught
            // before the later, wider tests.
            if (obj == null || obj is DBNull)
            {
                sb.Append("null");
            }
            else if (obj is string || obj is Guid || obj is char || obj is DateTime || obj is Enum)
            {
                // Enums go out as their names, so OrderView.Desc gives "Desc", and Guids go out in
                // their default text form.
                SerializeString(Convert.ToString(obj, CultureInfo.InvariantCulture), sb);
            }
            else if (obj is bool)
            {
                sb.Append((bool)obj ? "true" : "false");
            }
            else if (obj is IDictionary)
            {
                IDictionary dictionary = (IDictionary)obj;
                Hashtable table = new Hashtable();
                // Keys become strings, so keys whose text is equal, such as 1 and "1", collapse
                // into one member and only one of their values survives.
                foreach (DictionaryEntry entry in dictionary)
                    table[entry.Key.ToString()] = entry.Value;
                SerializeObject(table, sb);
            }
            else if (obj is DataTable)
            {
                ArrayList rows = new ArrayList();
                foreach (DataRow row in ((DataTable)obj).Rows)
                {
                    Hashtable table = new Hashtable();
                    // A DBNull cell is later written as null by the first branch.
                    foreach (DataColumn column in row.Table.Columns)
                        table[column.ColumnName] = row[column];
                    rows.Add(table);
                }
                Serialize(rows, sb);
            }
            else if (obj is IEnumerable)
            {
                sb.Append('[');
                string comma = string.Empty;
                foreach (object item in (IEnumerable)obj)
                {
                    sb.Append(comma);
                    Serialize(item, sb);
                    comma = ",";
                }
                sb.Append(']');
            }
            else if (obj is IConvertible)
            {
                // Numbers use the invariant culture, so 1.5 stays 1.5 whatever the thread's
                // culture is.
                sb.Append(((IConvertible)obj).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                Hashtable table = new Hashtable();
                foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Indexers are left out because they cannot be read without arguments.
                    if (property.CanRead && property.GetIndexParameters().Length == 0)
                        table[property.Name] = property.GetValue(obj, null);
                }
                SerializeObject(table, sb);
            }
        }

        private static void SerializeObject(Hashtable table, StringBuilder sb)
        {
            sb.Append('{');
            string comma = string.Empty;
            foreach (DictionaryEntry entry in table)
            {
                sb.Append(comma);
                SerializeString((string)entry.Key, sb);
                sb.Append(':');
                Serialize(entry.Value, sb);
                comma = ",";
            }
            sb.Append('}');
        }

        private static void SerializeString(string text, StringBuilder sb)
        {
            sb.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
