/*
 * Points the Windows user provider at a temp file through RALTANO_WINDOWS_USERS. Each line holds
 * name, password, alias and comma-separated groups, separated by colons. The test then checks
 * logon, the alias and groups read for ann, and the empty alias given for an unknown user.
 */
using System;
using System.IO;
using RaltaNo.Users;
using Xunit;

namespace RaltaNo.Tests
{
    public class WindowsUsersTests
    {
        /// <summary>
        /// Runs before the test, so the variable is set before Use builds the provider.
        /// </summary>
        static WindowsUsersTests()
        {
            string users = Path.Combine(Path.GetTempPath(), "raltano-windows-users.txt");
            File.WriteAllText(users, "bob:secret:Bob Wu:Users\nann:pa55:李安:Editors,Staff\n");
            Environment.SetEnvironmentVariable("RALTANO_WINDOWS_USERS", users);
        }

        [Fact]
        public void WindowsLogonAndLocalGroups()
        {
            // The Domain attribute is passed through Use's extra attributes.
            UsersRolesProvider provider = UsersTests.Use("RaltaNo.Configuration.Security.WindowUserRolesProvider", "Domain=\"OFFICE\"");
            Assert.True(provider.CheckPassword("ann", "pa55"));
            Assert.False(provider.CheckPassword("ann", "pa56"));
            Assert.False(provider.CheckPassword("nobody", "pa55"));
            IUser ann = provider.GetHttpMembership(UsersTests.SignedIn("ann"));
            Assert.Equal("李安", ann.Alias);
            Assert.Equal("ann", ann.Username);
            Assert.True(ann.IsInRole("Staff"));
            // ann has only her own groups, not bob's Users.
            Assert.False(ann.IsInRole("Users"));
            // An unknown user still gets a user object, with an empty alias, where the SysUser
            // provider returns null.
            Assert.Equal("", provider.GetHttpMembership(UsersTests.SignedIn("nobody")).Alias);
        }
    }
}
