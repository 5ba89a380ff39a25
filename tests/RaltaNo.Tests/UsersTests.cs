/*
 * Exercises user and role providers. Use rewrites the settings file to name a provider type,
 * clears the static objProvider field through reflection, and calls Instance() so that type is
 * built again. SignedIn builds a bare HttpContext with a GenericPrincipal for GetHttpMembership to
 * read. The SysUser test stores hashed passwords and role numbers, then checks logons and role
 * membership. The other two tests expect the tryout provider to accept anyone with no roles, and
 * the principal provider to pass the host identity and its roles through.
 */
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using RaltaNo.Common;
using RaltaNo.Data;
using RaltaNo.Users;
using Xunit;

namespace RaltaNo.Tests
{
    public class UsersTests
    {
        /// <summary>
        /// Points the UsersManager setting at type (with its extra attributes) and lets
        /// UsersRolesProvider.Instance() create it anew.
        /// </summary>
        public static UsersRolesProvider Use(string type, string attributes = "")
        {
            Directory.CreateDirectory(Utility.MapPath("~/App_Data/RaltaNo"));
            File.WriteAllText(Utility.MapPath(Reflection.SettingFile), string.Format(
                "<settings><add name=\"UsersManager\" type=\"{0}, RaltaNo.Configuration\" {1} /></settings>", type, attributes));
            // Without clearing this field, Instance() could hand back the provider built by an
            // earlier test instead of the type just written.
            typeof(UsersRolesProvider).GetField("objProvider", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return UsersRolesProvider.Instance();
        }

        /// <summary>
        /// A request whose signed-in principal is name, in roles.
        /// </summary>
        public static HttpContext SignedIn(string name, params string[] roles)
        {
            // A minimal request and a response that discards output are enough to carry the
            // principal.
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            context.User = new GenericPrincipal(new GenericIdentity(name), roles);
            return context;
        }

        [Fact]
        public void UsersRolesManagerReadsSysUser()
        {
            Database.Clear();
            var sqler = DataProvider.Instance().Sqler();
            // The numbered slots are filled from the arguments after the SQL, in order.
            const string insert = "INSERT INTO {pfx}SysUser (Username,Password,Alias,Roles) VALUES ({0},{1},{2},{3})";
            sqler.ExecuteNonQuery(insert, "boss", Utility.HashPassword("s3cret!"), "The Boss", 1);
            // Clerk's role number 4 equals Editor's RoleId below, and clerk is expected to be an
            // Editor but not an Admin.
            sqler.ExecuteNonQuery(insert, "clerk", Utility.HashPassword("pw"), "A Clerk", 4);
            sqler.ExecuteNonQuery("INSERT INTO {pfx}SysRoles (RoleId,RoleName) VALUES ({0},{1}),({2},{3})", 4, "Editor", 8, "Admin");

            UsersRolesProvider provider = Use("RaltaNo.Configuration.Users.UsersRolesManager");
            Assert.True(provider.CheckPassword("boss", "s3cret!"));
            // A near miss, an empty password and an unknown user must all return false rather than
            // throw.
            Assert.False(provider.CheckPassword("boss", "s3cret"));
            Assert.False(provider.CheckPassword("boss", ""));
            Assert.False(provider.CheckPassword("nobody", "s3cret!"));
            IUser boss = provider.GetHttpMembership(SignedIn("boss"));
            Assert.Equal("The Boss", boss.Alias);
            Assert.Equal("boss", boss.Username);
            Assert.True(boss.IsInRole("Admin"));
            IUser clerk = provider.GetHttpMembership(SignedIn("clerk"));
            Assert.True(clerk.IsInRole("Editor"));
            Assert.False(clerk.IsInRole("Admin"));
            Assert.False(clerk.IsInRole("Nobody"));
            // An empty name yields no user at all.
            Assert.Null(provider.GetHttpMembership(SignedIn("")));
        }

        [Fact]
        public void TryoutLetsEveryoneInWithoutRoles()
        {
            UsersRolesProvider provider = Use("RaltaNo.Configuration.Security.TryoutUsersRolesProvider");
            Assert.True(provider.CheckPassword("anyone", "anything"));
            // The Admin role in the principal is ignored, and the alias falls back to the name.
            IUser user = provider.GetHttpMembership(SignedIn("guest", "Admin"));
            Assert.Equal("guest", user.Alias);
            Assert.Equal("guest", user.Username);
            Assert.False(user.IsInRole("Admin"));
        }

        [Fact]
        public void PrincipalGivesTheHostsUserAndRoles()
        {
            UsersRolesProvider provider = Use("RaltaNo.Configuration.Security.PrincipaUsersRolesProvider");
            // Passwords are never accepted in the cases tested, since the host identity comes from
            // the principal.
            Assert.False(provider.CheckPassword("guest", "anything"));
            IUser user = provider.GetHttpMembership(SignedIn("host\\guest", "Users"));
            Assert.Equal("host\\guest", user.Alias);
            Assert.Equal("host\\guest", user.Username);
            Assert.True(user.IsInRole("Users"));
            Assert.False(user.IsInRole("Admin"));
        }
    }
}
