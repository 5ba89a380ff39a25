/*
 * Drives the running site over HTTP through one shared Site fixture, so every test in the class
 * uses the same database. Tests that add employees use their own username prefix, which keeps
 * other tests' rows out of their totals. Add creates employees through the insert handler and then
 * sets their line manager. SignIn logs in as admin on a fresh cookie client, and OpenDatabase
 * opens the site's SQLite file directly to read or plant rows. Handlers answer with
 * {"success":true} or an errors object, and list handlers end their JSON with ",total:N}".
 */
using System.Data.SQLite;
using System.IO;
using System.Net.Http;
using Xunit;

namespace RaltaNo.Tests
{
    public class SiteTests : IClassFixture<Site>
    {
        /// <summary>
        /// The exact body expected from a handler that accepts the request.
        /// </summary>
        private const string Success = "{\"success\":true}";
        private readonly Site site;
        /// <summary>
        /// Keeps cookies but never signs in, so it shows what unauthenticated callers get.
        /// </summary>
        private readonly HttpClient anonymous = Site.Client();

        public SiteTests(Site site)
        {
            this.site = site;
        }

        /// <summary>
        /// Adds employees named prefix + 1, 2..., each in department IT and under line manager
        /// prefix + "mgr", through the insert handler.
        /// </summary>
        private void Add(string prefix, int count)
        {
            for (int i = 1; i <= count; i++)
            {
                // The index goes into Username and EmployeCode. For example, prefix "find" and i =
                // 2 give find2 and find-E2, so a search can hit one row or all of them.
                Assert.Equal(Success, Site.Call(anonymous, "/ent/ely/insert", string.Format(
                    "Username={0}{1}&EmployeCode={0}-E{1}&ChineseName=员工{1}&Mobile=139{1}&Department={0}Dept&Position=Dev", prefix, i)));
                // A separate GET on update/line sets LineMgr to prefix + "mgr", which list/down
                // and down later filter on.
                Assert.Equal(Success, Site.Call(anonymous, string.Format("/ent/ely/update/line?Username={0}{1}&LineMgr={0}mgr", prefix, i)));
            }
        }

        private SQLiteConnection OpenDatabase()
        {
            // Site deleted this file before start, so this is the database the running site
            // created.
            SQLiteConnection con = new SQLiteConnection("Data Source=" + Path.Combine(site.Folder, "App_Data/RaltaNo/RaltaNo.db"));
            con.Open();
            return con;
        }

        private HttpClient SignIn()
        {
            HttpClient user = Site.Client();
            // The fresh database is expected to hold an admin user whose password is admin.
            Assert.Equal(Success, Site.Call(user, "/login", "Username=admin&Password=admin"));
            return user;
        }

        [Fact]
        public void EmployeePage()
        {
            Assert.Contains("action=\"/ent/ely/insert\"", Site.Call(anonymous, "/ent"));
            Assert.Contains("<form", Site.Call(anonymous, "/ent/employe"));
            Assert.Equal(404, Site.Status(anonymous, "/ent/nosuch"));
        }

        [Fact]
        public void FindEmployees()
        {
            Add("find", 2);
            // "find-E" matches both EmployeCodes (total 2), while "find2" matches only one row, so
            // the search is expected to cover both Username and EmployeCode.
            string found = Site.Call(anonymous, "/ent/ely/find?query=find-E");
            Assert.Contains("\"Username\":\"find1\"", found);
            Assert.EndsWith(",total:2}", found);
            Assert.EndsWith(",total:1}", Site.Call(anonymous, "/ent/ely/find?query=find2"));
        }

        [Fact]
        public void AddEmployee()
        {
            Assert.Equal(Success, Site.Call(anonymous, "/ent/ely/insert", "Username=add1&EnglishName=Ann"));
            // A duplicate username gives a field error instead of a second row.
            Assert.Contains("\"Username\":\"当前员工已存在\"},\"success\":false", Site.Call(anonymous, "/ent/ely/insert", "Username=add1"));
            Assert.Contains("\"Username\":\"用户名不能为空\"},\"success\":false", Site.Call(anonymous, "/ent/ely/insert", "Username="));
        }

        [Fact]
        public void EditEmployee()
        {
            Add("edit", 2);
            Assert.Equal(Success, Site.Call(anonymous, "/ent/ely/update", "Username=edit1&Email=a@b.c"));
            Assert.Equal(Success, Site.Call(anonymous, "/ent/ely/update/mgr", "Username=edit2&Phone=42"));
            // Both rows got editmgr from Add. ChineseName, which no update touched, must keep its
            // inserted value.
            string list = Site.Call(anonymous, "/ent/ely/list/down?LineMgr=editmgr&sort=Username");
            Assert.Contains("\"Email\":\"a@b.c\"", list);
            Assert.Contains("\"Phone\":\"42\"", list);
            Assert.Contains("\"ChineseName\":\"员工1\"", list);
            Assert.Contains("\"success\":false", Site.Call(anonymous, "/ent/ely/update", "Username=nobody&Email=x"));
            // Posting without a Username is expected to fail rather than update anything.
            Assert.Contains("\"success\":false", Site.Call(anonymous, "/ent/ely/update/mgr", "Email=x"));
        }

        [Fact]
        public void ReassignLineManager()
        {
            Add("line", 2);
            // Username takes a comma-separated list, moving both employees in one call.
            Assert.Equal(Success, Site.Call(anonymous, "/ent/ely/update/line?Username=line1,line2&LineMgr=boss"));
            Assert.EndsWith(",total:2}", Site.Call(anonymous, "/ent/ely/list/down?LineMgr=boss"));
            Assert.Contains("\"success\":false", Site.Call(anonymous, "/ent/ely/update/line?Username=nobody&LineMgr=boss"));
        }

        [Fact]
        public void ListEmployees()
        {
            Add("grid", 3);
            // Sorted DESC, the rows are grid3, grid2, grid1. start=1 with limit=1 returns grid2,
            // while total still counts all 3 matches.
            string page = Site.Call(anonymous, "/ent/ely/list", "start=1&limit=1&sort=Username&dir=DESC"
                + "&filter[0][field]=Username&filter[0][data][type]=string&filter[0][data][value]=grid");
            Assert.Contains("\"Username\":\"grid2\"", page);
            Assert.EndsWith(",total:3}", page);
            // The list filter takes exact names, so grid1 and grid3 give 2.
            Assert.EndsWith(",total:2}", Site.Call(anonymous, "/ent/ely/list", "filter[0][field]=Username&filter[0][data][type]=list&filter[0][data][value]=grid1,grid3"));
            Assert.EndsWith(",total:3}", Site.Call(anonymous, "/ent/ely/list/down?LineMgr=gridmgr"));
            // fusername in the query string filters on Username as well.
            Assert.EndsWith(",total:1}", Site.Call(anonymous, "/ent/ely/list?fusername=grid3"));
            Assert.Equal(Success, Site.Call(anonymous, "/ent/ely/insert", "Username=gridnew"));
            // gridnew was inserted without a line manager and is expected in list/none.
            Assert.Contains("\"Username\":\"gridnew\"", Site.Call(anonymous, "/ent/ely/list/none"));
        }

        [Fact]
        public void DistinctValues()
        {
            Add("pick", 2);
            // list/{column} returns that column's values under root. The DoesNotContain check
            // shows that pickDept, shared by two rows, appears once.
            string values = Site.Call(anonymous, "/ent/ely/list/Department");
            Assert.StartsWith("{root:[", values);
            Assert.Contains("{\"Value\":\"pickDept\"}", values);
            Assert.DoesNotContain("\"pickDept\"},{\"Value\":\"pickDept\"", values);
            Assert.StartsWith("{'items':[", Site.Call(anonymous, "/ent/ely/list/position?root=items"));
            Assert.StartsWith("{'it\\u0027s':[", Site.Call(anonymous, "/ent/ely/list/position?root=it's"));
        }

        [Fact]
        public void Underlings()
        {
            Add("down", 2);
            Assert.EndsWith(",total:2}", Site.Call(SignIn(), "/ent/ely/down", "LineMgr=downmgr"));
            // The same request without a sign-in gets an empty body.
            Assert.Equal("", Site.Call(anonymous, "/ent/ely/down", "LineMgr=downmgr"));
        }

        [Fact]
        public void SignInChecksTheStoredHash()
        {
            Assert.Contains("\"Password\"", Site.Call(Site.Client(), "/login", "Username=admin&Password=wrong"));
            SignIn();
            using (SQLiteConnection con = OpenDatabase())
            {
                string stored = (string)new SQLiteCommand("SELECT Password FROM SysUser WHERE Username='admin'", con).ExecuteScalar();
                // The part of the stored value before the first colon goes back in as the second
                // argument, and the hash must reproduce the stored string exactly.
                Assert.Equal(stored, RaltaNo.Common.Utility.HashPassword("admin", stored.Split(':')[0]));
            }
        }

        [Fact]
        public void SessionStore()
        {
            string id = Site.Call(anonymous, "/session/set", "<s>1</s>");
            // set returns an ID for the posted body, and get with that ID returns the body
            // unchanged.
            Assert.Equal("<s>1</s>", Site.Call(anonymous, "/session/get?ID=" + id));
            Assert.NotEqual(id, Site.Call(anonymous, "/session/set", "<s>1</s>"));
            Assert.Equal(36, Site.Call(anonymous, "/session/other").Length);
        }

        [Fact]
        public void UserSettings()
        {
            HttpClient user = SignIn();
            Site.Call(user, "/session/setstatus?Group=grid&Key=width&Value=10");
            // A repeated Group and Key replaces the earlier value, so width ends at 20.
            Site.Call(user, "/session/setstatus?Group=grid&Key=width&Value=20");
            Site.Call(user, "/session/setstatus?Group=grid&Key=height&Value=5");
            string status = Site.Call(user, "/session/getstatus?Group=grid");
            Assert.Contains("\"width\":\"20\"", status);
            Assert.Contains("\"height\":\"5\"", status);
            using (SQLiteConnection con = OpenDatabase())
            {
                // Plants a row for the user "RaltaNo". The anonymous client is expected to read
                // it, while the signed-in user keeps its own width of 20.
                SQLiteCommand cmd = new SQLiteCommand("INSERT INTO SysStatus ([Key],[Group],[Value],Username) VALUES ('width','grid','1',@user)", con);
                cmd.Parameters.AddWithValue("@user", "RaltaNo");
                cmd.ExecuteNonQuery();
            }
            Assert.Equal("{\"width\":\"1\"}", Site.Call(anonymous, "/session/getstatus?Group=grid"));
            Assert.Contains("\"width\":\"20\"", Site.Call(user, "/session/getstatus?Group=grid"));
        }

        [Fact]
        public void ConnectionNames()
        {
            string names = Site.Call(anonymous, "/constr");
            // Either order of the two provider names is accepted.
            Assert.True(names == "[\"Default\",\"EnterpriseProvider\"]" || names == "[\"EnterpriseProvider\",\"Default\"]", names);
        }

        [Fact]
        public void FileExport()
        {
            // Files are served from the site's App_Data/Temp folder.
            File.WriteAllText(Path.Combine(site.Folder, "App_Data/Temp/report.txt"), "0123456789");
            Assert.Equal("0123456789", Site.Call(anonymous, "/export?file=report.txt&exp=csv"));
            // The Range cases on "0123456789": bytes=3- gives offset 3 to the end, 3-5 gives three
            // bytes inclusive, and -2 gives the last two.
            Assert.Equal("3456789", Site.Call(anonymous, "/export?file=report.txt", null, "bytes=3-"));
            Assert.Equal("345", Site.Call(anonymous, "/export?file=report.txt", null, "bytes=3-5"));
            Assert.Equal("89", Site.Call(anonymous, "/export?file=report.txt", null, "bytes=-2"));
            // A name that climbs out of Temp with ".." must get 404, not the provider file.
            Assert.Equal(404, Site.Status(anonymous, "/export?file=../RaltaNo/sqldata.xml"));
        }

        [Fact]
        public void DispatchByProviderFile()
        {
            Assert.Contains("<form", Site.Call(anonymous, "/res/employe"));
            Assert.Equal(404, Site.Status(anonymous, "/nosuch"));
        }

        [Fact]
        public void EmbeddedWebResource()
        {
            Assert.Contains("<form", Site.Call(anonymous, "/res"));
            // EMPLOYE in capitals still finds the resource, so names are expected to match
            // regardless of case.
            Assert.Contains("<form", Site.Call(anonymous, "/res/EMPLOYE"));
        }
    }
}
