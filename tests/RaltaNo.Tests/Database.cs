using System;
using System.IO;
using RaltaNo.Common;
using RaltaNo.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaltaNo.Tests
{
    /// <summary>
    /// Writes the test run's App_Data: sqldata.xml with a fresh SQLite database made from the
    /// site's schema (default and EnterpriseProvider), and the SQL Server and Jet providers whose
    /// text is checked.
    /// </summary>
    public static class Database
    {
        public static readonly string File = Path.Combine(Path.GetTempPath(), "raltano-test-" + Guid.NewGuid() + ".db");

        static Database()
        {
            Directory.CreateDirectory(Utility.MapPath("~/App_Data/RaltaNo"));
            System.IO.File.WriteAllText(Utility.MapPath(DataProvider.SqlDataFile), string.Format(@"<providers default=""Default"">
  <add name=""Default"" type=""RaltaNo.Configuration.Sql.SQLiteDbProvider, RaltaNo.Configuration"" conString=""Data Source={0}"" />
  <add name=""EnterpriseProvider"" type=""RaltaNo.Configuration.Sql.SQLiteDbProvider, RaltaNo.Configuration"" conString=""Data Source={0}"" />
  <add name=""SqlText"" type=""RaltaNo.Tests.SqlText, RaltaNo.Tests"" conString="""" />
  <add name=""OleDbText"" type=""RaltaNo.Tests.OleDbText, RaltaNo.Tests"" conString="""" />
</providers>", File));
            DataProvider.Instance().Sqler().ExecuteNonQuery(System.IO.File.ReadAllText(Utility.MapPath("schema.sql")));
        }

        /// <summary>
        /// Empties the tables; the first call makes the database.
        /// </summary>
        public static void Clear()
        {
            DataProvider.Instance().Sqler().ExecuteNonQuery("DELETE FROM Employee; DELETE FROM SysUser; DELETE FROM SysRoles; DELETE FROM SysStatus; DELETE FROM SysSession");
        }
    }
}
