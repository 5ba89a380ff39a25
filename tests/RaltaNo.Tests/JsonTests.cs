/*
 * Checks the JSON text of ExtJS form responses and the serializer. It covers field errors with
 * escaped quotes and newlines, a bare success response, a list of Item objects, and a DataTable
 * whose Guid and DBNull cells become a string and null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RaltaNo.Common.ExtJs;
using RaltaNo.Data.Serialization;
using Xunit;

namespace RaltaNo.Tests
{
    public class JsonTests
    {
        [Fact]
        public void FormResponseListsAndTables()
        {
            JsonFormResponse response = new JsonFormResponse(false);
            response.AddErrorMsg("Username", "say \"no\"\n");
            // The error is expected under "errors", keyed by field, with the quotes and newline
            // escaped and "success" written last.
            Assert.Equal("{\"errors\":{\"Username\":\"say \\\"no\\\"\\n\"},\"success\":false}", response.ToString());
            Assert.Equal("{\"success\":true}", new JsonFormResponse(true).ToString());

            var list = new List<Item> { new Item { Name = "a", Amount = 1.5m, Born = new DateTime(2020, 1, 2), Active = true } };
            string json = JsonSerializer.Serialize(list);
            // Only fragments are checked for the list, so property order and the date format are
            // left open.
            Assert.StartsWith("[{", json);
            Assert.Contains("\"Name\":\"a\"", json);
            Assert.Contains("\"Amount\":1.5", json);
            Assert.Contains("\"Active\":true", json);

            DataTable table = new DataTable();
            table.Columns.Add("Value", typeof(object));
            table.Rows.Add(Guid.Empty);
            table.Rows.Add(DBNull.Value);
            Assert.Equal("[{\"Value\":\"00000000-0000-0000-0000-000000000000\"},{\"Value\":null}]", JsonSerializer.Serialize(table));
        }
    }
}
