/*
 * Checks the SQL layer end to end against the SQLite database of the EnterpriseProvider entry. It
 * also checks the paging text of the SQL Server and Jet providers through subclasses that keep the
 * command GetPaginationText rewrote. Those commands fail when run, so each paging call is wrapped
 * in ThrowsAny and the text is read afterwards.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;
using RaltaNo.Configuration.Sql;
using RaltaNo.Data;
using RaltaNo.Data.Sql;
using RaltaNo.Enterprise;
using Xunit;

namespace RaltaNo.Tests
{
    /// <summary>
    /// SqlProvider keeping its paged command, whose empty connection string fails to open, so
    /// that the command's text can be read.
    /// </summary>
    public class SqlText : SqlProvider
    {
        /// <summary>
        /// Set by the latest GetPaginationText call of any instance, since DataProvider.Instance
        /// creates a new provider each time.
        /// </summary>
        public static DbCommand Last;

        public override string GetPaginationText(string tName, int pIndex, int pSize, string pKey, DbCommand cmd)
        {
            Last = cmd;
            return base.GetPaginationText(tName, pIndex, pSize, pKey, cmd);
        }
    }

    /// <summary>
    /// OleDbProvider keeping its paged command. Mono does not implement System.Data.OleDb (its
    /// commands and connections throw NotImplementedException), so the command is a SQLite one,
    /// which fails on the Jet text, and each value goes in unnamed, in the place of the "?" that
    /// OleDbProvider gives.
    /// </summary>
    public class OleDbText : OleDbProvider
    {
        public static DbCommand Last;

        public override string AppendDbParameter(string key, object obj, DbCommand cmd)
        {
            // The key is ignored, so parameters are read back by position.
            cmd.Parameters.Add(new SQLiteParameter { Value = obj });
            return "?";
        }

        public override string GetPaginationText(string tName, int pIndex, int pSize, string pKey, DbCommand cmd)
        {
            Last = cmd;
            return base.GetPaginationText(tName, pIndex, pSize, pKey, cmd);
        }

        public override DbConnection CreateConnection(string conString)
        {
            // An in-memory database opens without a file, so the failure comes from running the
            // Jet text, after GetPaginationText has already run.
            return new SQLiteConnection("Data Source=:memory:");
        }
    }

    public class DataTests
    {
        private static Employee NewEmployee(string username, string department, string position)
        {
            return new Employee { Username = username, Department = department, Position = position, ChineseName = username.ToUpper() };
        }

        [Fact]
        public void SqliteSelectsInsertsAndUpdates()
        {
            Database.Clear();
            DataProvider data = DataProvider.Instance("EnterpriseProvider");
            Assert.Equal(4, data.Insert().Execute(new[] {
                NewEmployee("ann", "IT", "Dev"), NewEmployee("bob", "HR", "Dev"),
                NewEmployee("cat", "IT", "Dev"), NewEmployee("dan", "IT", "Boss") }));

            ISelecter sel = data.Select();
            // The Or attaches to the Department=IT node, so the WHERE is "(Department={0} OR
            // Department={1}) AND Position LIKE {2}". That leaves cat, bob and ann, since dan is
            // Boss.
            sel.Where.And("Department", DbOperator.Equal, "IT").Or("Department", DbOperator.Equal, "HR");
            sel.Where.And("Position", DbOperator.Like, "%De%");
            sel.Sequence.Order("Username", OrderView.Desc);
            // Start 2 over limit 2 is page 1 of the descending cat, bob, ann, so only ann remains.
            // Count then reuses the Employee table and the Where that this call set.
            var page = sel.Execute<Employee>(2, 2, "Username");
            Assert.Equal("ann", Assert.Single(page).Username);
            Assert.Equal(3, sel.Count());

            IUpdater upd = data.Update();
            upd.Where.And("Username", DbOperator.Equal, "bob");
            Employee bob = NewEmployee("bob", "Sales", "Dev");
            bob.Mobile = "555";
            // Only Mobile is written, so the Sales department on the object never reaches the row
            // and HR is read back.
            Assert.Equal(1, upd.Execute(bob, "Mobile"));
            sel = data.Select();
            sel.Where.And("Username", DbOperator.EQ, "bob");
            Employee read = sel.ExecuteSingle<Employee>();
            Assert.Equal("555", read.Mobile);
            Assert.Equal("HR", read.Department);

            ISqler sqler = data.Sqler();
            // ChineseName was stored as the upper-cased username.
            Assert.Equal("BOB", sqler.ExecuteSingle("SELECT ChineseName FROM {pfx}Employee WHERE Mobile={0} AND Username={1}", "555", "bob")["ChineseName"]);
            Assert.Empty(sqler.ExecuteSingle("SELECT * FROM {pfx}Employee WHERE Username={0}", "nobody"));
            // ann has no Mobile, and ExecuteScalar maps the database NULL to null.
            Assert.Null(sqler.ExecuteScalar("SELECT Mobile FROM {pfx}Employee WHERE Username={0}", "ann"));
            DataTable table = sqler.ExecuteTable("SELECT Username FROM {pfx}Employee WHERE Department={0} ORDER BY Username", "IT");
            Assert.Equal(new object[] { "ann", "cat", "dan" }, Array.ConvertAll(table.Select(), r => r[0]));
        }

        [Fact]
        public void MissingRowGivesEmptyObject()
        {
            Database.Clear();
            ISelecter sel = DataProvider.Instance("EnterpriseProvider").Select();
            sel.Where.And("Username", DbOperator.Equal, "nobody");
            // No row gives a new Employee whose properties keep their defaults.
            Assert.Null(sel.ExecuteSingle<Employee>().Username);
            Assert.Equal(0, sel.Count<Employee>());
        }

        [Fact]
        public void SqlServerAndJetPageText()
        {
            ISelecter sel = DataProvider.Instance("SqlText").Select();
            sel.Where.And("Department", DbOperator.Equal, "IT");
            sel.Sequence.Order("Username", OrderView.Asc);
            Assert.ThrowsAny<Exception>(() => sel.Execute<Employee>(10, 10, "Username"));
            // This is page 1 of 10: the first 10 keys in order go into @tbltemp, and the outer TOP
            // 10 takes the rows whose key is not there. The one value is bound once as @p0 and
            // used in both queries.
            Assert.Equal("declare @tbltemp table( [username] nvarchar(100)) \n INSERT INTO @tbltemp([username]) SELECT TOP 10 [username] FROM Employee  WHERE Department=@p0 ORDER BY Username ASC"
                + Environment.NewLine + "SELECT TOP 10 * FROM Employee WHERE  (Department=@p0) AND  NOT Exists(SELECT 1 FROM @tbltemp t WHere t.[username] = Employee.[username]) ORDER BY Username ASC",
                SqlText.Last.CommandText);
            Assert.Equal("IT", SqlText.Last.Parameters["@p0"].Value);
            sel = DataProvider.Instance("SqlText").Select();
            sel.Sequence.Order("Username", OrderView.Asc);
            Assert.ThrowsAny<Exception>(() => sel.Execute<Employee>(10, 10, "Employee.Username"));
            // A key with a table name, such as Employee.Username, is used as given and its last
            // part names the temporary column, whereas a bare key was bracketed and lower-cased.
            Assert.Equal("declare @tbltemp table( Username nvarchar(100)) \n INSERT INTO @tbltemp(Username) SELECT TOP 10 Employee.Username FROM Employee  ORDER BY Username ASC"
                + Environment.NewLine + "SELECT TOP 10 * FROM Employee WHERE  NOT Exists(SELECT 1 FROM @tbltemp t WHere t.Username = Employee.Username) ORDER BY Username ASC",
                SqlText.Last.CommandText);
            SqlCommand dated = new SqlCommand();
            new SqlProvider().AppendDbParameter("d", new DateTime(2020, 1, 2, 13, 0, 0), dated);
            // A DateTime value gets DbType.DateTime on the SQL Server parameter.
            Assert.Equal(DbType.DateTime, dated.Parameters[0].DbType);

            sel = DataProvider.Instance("OleDbText").Select();
            sel.Where.And("Department", DbOperator.Equal, "IT");
            Assert.ThrowsAny<Exception>(() => sel.Execute<Employee>(10, 20, "Username"));
            // Start 20 over limit 10 is page 2, so the subquery skips the TOP 20 keys. The
            // condition appears in both queries, so with positional ? the value is added twice.
            Assert.Equal("SELECT TOP 10 * FROM Employee WHERE  (Department=? ) AND [username] NOT IN (SELECT TOP 20 [username] FROM Employee  WHERE Department=? )",
                OleDbText.Last.CommandText);
            Assert.Equal("IT", OleDbText.Last.Parameters[0].Value);
            Assert.Equal("IT", OleDbText.Last.Parameters[1].Value);
            sel = DataProvider.Instance("OleDbText").Select();
            sel.Sequence.Order("Username", OrderView.Asc);
            Assert.ThrowsAny<Exception>(() => sel.Execute<Employee>(10, 20, "Username"));
            // Without a Where, the ORDER BY goes into both the subquery and the outer query.
            Assert.Equal("SELECT TOP 10 * FROM Employee WHERE [username] NOT IN (SELECT TOP 20 [username] FROM Employee  ORDER BY Username ASC) ORDER BY Username ASC",
                OleDbText.Last.CommandText);
        }
    }
}
