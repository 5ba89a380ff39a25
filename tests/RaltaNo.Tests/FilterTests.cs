/*
 * Checks the ExtJS form filter against a real SQLite table. The static constructor empties the
 * shared test database and refills an Item table with three rows. Form turns compact
 * "field|type|comparison|value" strings into the indexed form keys that FormFilter reads. Select
 * applies the filter for one field to a selecter's conditions and returns the matching names in
 * Amount order. The second test appends two fields' filters as SQL text plus parameter values and
 * counts the rows they select.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using RaltaNo.Common.ExtJs;
using RaltaNo.Data;
using RaltaNo.Data.Sql;
using Xunit;

namespace RaltaNo.Tests
{
    public class Item
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public DateTime Born { get; set; }
        public bool Active { get; set; }
    }

    public class FilterTests
    {
        /// <summary>
        /// Runs once before the tests in this class. The rows give a name containing "o", one
        /// without, an empty name, a date with a time part and both boolean values.
        /// </summary>
        static FilterTests()
        {
            Database.Clear();
            DataProvider data = DataProvider.Instance();
            data.Sqler().ExecuteNonQuery("DROP TABLE IF EXISTS Item; CREATE TABLE Item (Name nvarchar(50), Amount numeric, Born datetime, Active bit)");
            data.Insert().Execute(new[] {
                new Item { Name = "Ann", Amount = 5, Born = new DateTime(2020, 1, 1), Active = true },
                new Item { Name = "Bob", Amount = 15, Born = new DateTime(2020, 1, 2, 13, 0, 0), Active = false },
                new Item { Name = "", Amount = 25, Born = new DateTime(2020, 1, 3), Active = true } });
        }

        /// <summary>
        /// The ExtJS filter fields of a form, each "field|type|comparison|value".
        /// </summary>
        private static FormFilter Form(params string[] slots)
        {
            NameValueCollection form = new NameValueCollection();
            for (int i = 0; i < slots.Length; i++)
            {
                // Every slot needs all four parts. In "Name|string|| o " the comparison is empty
                // and the value keeps its spaces.
                string[] parts = slots[i].Split('|');
                form[string.Format("filter[{0}][field]", i)] = parts[0];
                form[string.Format("filter[{0}][data][type]", i)] = parts[1];
                form[string.Format("filter[{0}][data][comparison]", i)] = parts[2];
                form[string.Format("filter[{0}][data][value]", i)] = parts[3];
            }
            return new FormFilter(form);
        }

        /// <summary>
        /// Names of the items that the filter fields select.
        /// </summary>
        private static string Select(string field, params string[] slots)
        {
            ISelecter sel = DataProvider.Instance().Select();
            Form(slots).AppendFilterToCon(field, sel.Where);
            // Ordering by Amount (5, 15, 25) makes the names come out as Ann, Bob, then the empty
            // name.
            sel.Sequence.Order("Amount", OrderView.Asc);
            List<string> names = new List<string>();
            foreach (Item item in sel.Execute<Item>(10, 0, "Name"))
                names.Add(item.Name ?? "(null)");
            return string.Join(",", names);
        }

        [Fact]
        public void EachFilterTypeSelectsItsRows()
        {
            // The value " o " selects Bob alone, so the test expects the value to be trimmed and
            // matched inside the name.
            Assert.Equal("Bob", Select("Name", "Name|string|| o "));
            // The expected "" is the empty-name row, not an empty result; the second test confirms
            // this with a count of 1 for NULL plus Amount 25.
            Assert.Equal("", Select("Name", "Name|string||NULL"));
            // The empty entry between the commas is not expected to pick up the empty-name row.
            Assert.Equal("Ann,Bob", Select("Name", "Name|list||Ann,,Bob"));
            // Both entries on Amount apply together. The expected "Bob," includes the row with
            // Amount 25 under "lt 25".
            Assert.Equal("Bob,", Select("Amount", "Amount|numeric|gt|10", "Amount|numeric|lt|25"));
            Assert.Equal("Bob", Select("Amount", "Amount|numeric|eq|15"));
            // Expects both Bob (13:00 on the 2nd) and the row dated 2020-01-03 00:00.
            Assert.Equal("Bob,", Select("Born", "Born|date|eq|2020-01-02"));
            Assert.Equal("Ann,", Select("Active", "Active|boolean||true"));
            // A filter on a different field leaves all three rows.
            Assert.Equal("Ann,Bob,", Select("Name", "Other|string||x"));
        }

        [Fact]
        public void FiltersJoinInSqlScript()
        {
            StringBuilder sb = new StringBuilder("SELECT COUNT(*) FROM Item WHERE 1=1 ");
            List<object> values = new List<object>();
            FormFilter filter = Form("Name|string||NULL", "Amount|numeric|eq|25");
            // Both calls share sb and values, so the Amount conditions follow the Name ones.
            filter.AppendFilterToSqlScript("Name", sb, values);
            filter.AppendFilterToSqlScript("Amount", sb, values);
            // Only the empty-name row has Amount 25, so a count of 1, boxed as a long, shows both
            // conditions applied.
            Assert.Equal(1L, DataProvider.Instance().Sqler().ExecuteScalar(sb.ToString(), values.ToArray()));
        }
    }
}
