/*
 * Checks Windows passwords through a native interactive logon and builds request users from the
 * Windows identity name. Each user's display name and group list come either from the local
 * account API or from Active Directory, chosen by the provider's attributes. CheckPassword and
 * GetHttpMembership read the Domain attribute, and the nested WindowAPI class holds all native and
 * directory calls. WindowUser fetches the name and groups once in its constructor, then answers
 * role checks from the comma-joined group string it keeps.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Web;
using System.DirectoryServices;

using RaltaNo.Users;

namespace RaltaNo.Configuration.Security
{
    class WindowUserRolesProvider : UsersRolesProvider
    {
        public override bool CheckPassword(string username, string password)
        {
            // The configured Domain is handed to LogonUser as the account's domain.
            string domain = Provider.Attributes["Domain"];
            return WindowAPI.CheckWindowUser(domain, username, password);
        }

        public override IUser GetHttpMembership(HttpContext context)
        {
            if (context.User.Identity.IsAuthenticated)
            {                
                string domain = Provider.Attributes["Domain"];
                // Only the exact lowercase string "true" selects the directory lookup; "True" or a
                // missing attribute uses the local account API.
                bool isActiveDirectory = (Provider.Attributes["ActiveDirectory"] == "true");
                return new WindowUser(context.User.Identity.Name, domain,isActiveDirectory);
            }
            return null;
        }
        #region  WindowAPI

        class WindowAPI
        {
            /// <summary>
            /// 登录验证 提供严格的安全验证
            /// </summary>
            [DllImport("advapi32.dll",SetLastError=true)]
            static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

            /// <summary>
            /// 关闭登录令牌
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]
            static extern bool CloseHandle(IntPtr hObject);

            /// <summary>
            /// 获取个人信息
            /// </summary>
            [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
            private static extern int NetUserGetInfo(
                [MarshalAs(UnmanagedType.LPWStr)] string servername,
                [MarshalAs(UnmanagedType.LPWStr)] string username,
                int level,
                out IntPtr bufptr);

            /// <summary>
            /// 释放缓冲区内存
            /// </summary>
            [DllImport("Netapi32.dll")]
            private static extern int NetApiBufferFree(IntPtr Buffer);

            /// <summary>
            /// 获得用户组
            /// </summary>
            [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = false)]
            private static extern int NetUserGetLocalGroups(
                [MarshalAs(UnmanagedType.LPWStr)] string servername,
                [MarshalAs(UnmanagedType.LPWStr)] string username,
                int level,
                int flags,
                out IntPtr bufptr,
                int prefmaxlen,
                out int entriesread,
                out int totalentries);



            /// <summary>
            /// 检查用户
            /// </summary>
            public static bool CheckWindowUser(string lpszDomain, string username, string password)
            {
                const int LOGON32_LOGON_INTERACTIVE = 2;

                const int LOGON32_PROVIDER_DEFAULT = 0;

                IntPtr token = new IntPtr(0);
                // An interactive logon with the default provider verifies the credentials; the
                // returned token only serves to prove success.
                bool result = LogonUser(username, lpszDomain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token);
                // A token is opened only on success, so it is closed here to avoid leaking a
                // handle on each check.
                if (result) CloseHandle(token);
                return result;
            }

            public static string GetWindowUserInfo(string username, string domain, out string group)
            {
                group = string.Empty;
                IntPtr bufPtr = IntPtr.Zero;
                IntPtr groupsPtr = IntPtr.Zero;
                try
                {
                    USER_INFO_10 userInfo = new USER_INFO_10();
                    // Level 10 fills a USER_INFO_10; any nonzero status means the account could
                    // not be read, and the method returns an empty name with an empty group
                    // string.
                    if (NetUserGetInfo(domain, username, 10, out bufPtr) == 0)
                    {
                        userInfo = (USER_INFO_10)Marshal.PtrToStructure(bufPtr, typeof(USER_INFO_10));

                        int entriesread;
                        int totalentries;
                        // Level 0 returns one group name per entry; the 1024-byte preferred size
                        // limits how many entries fit, and only entriesread of them are walked.
                        NetUserGetLocalGroups(domain, userInfo.usri10_name, 0, 0, out groupsPtr, 1024, out entriesread, out totalentries);
                        StringBuilder sb = new StringBuilder();
                        if (entriesread > 0)
                        {
                            IntPtr groupPtr = groupsPtr;
                            for (int i = 0; i < entriesread; i++)
                            {
                                // Each name is preceded by a comma, giving ",Users,Admins"; the
                                // leading comma is cut off after the loop.
                                sb.Append(',');
                                sb.Append(((LOCALGROUP_USERS_INFO_0)Marshal.PtrToStructure(groupPtr, typeof(LOCALGROUP_USERS_INFO_0))).groupname);
                                // Entries lie back to back in the buffer, so the pointer advances
                                // by the marshalled struct size.
                                groupPtr = IntPtr.Add(groupPtr, Marshal.SizeOf(typeof(LOCALGROUP_USERS_INFO_0)));
                            }
                        }
                        if (sb.Length > 0)
                            group = sb.ToString(1, sb.Length - 1);
                        return userInfo.usri10_full_name;
                    }
                    return string.Empty;

                }
                finally
                {
                    // Both buffers are allocated by the API and must be released with
                    // NetApiBufferFree, even when marshalling throws.
                    if (bufPtr != IntPtr.Zero) NetApiBufferFree(bufPtr);
                    if (groupsPtr != IntPtr.Zero) NetApiBufferFree(groupsPtr);
                }
            }
            public static string GetActiveDirectoryUserinfo(string username,string domain, out string group)
            {
                DirectorySearcher searcher = new DirectorySearcher(domain);
                // The account name is escaped before it enters the filter, so characters such as *
                // or ( match literally.
                searcher.Filter = "(sAMAccountName=" + EscapeLdapFilter(username) + ")";
                DirectoryEntry entry = null;
                try
                {
                    searcher.PropertiesToLoad.Add("memberOf");
                    SearchResult result = searcher.FindOne();
                    if (result == null)
                    {
                        group = string.Empty;
                        return string.Empty;
                    }

                    int ret = -1;
                    int endRet = -1;
                    entry = result.GetDirectoryEntry();
                    StringBuilder sb = new StringBuilder();

                    foreach (object item in entry.Properties["memberOf"])
                    {
                        string fullName = item.ToString();
                        // For a value like "CN=Admins,OU=Groups,DC=corp", ret is 2 and endRet is
                        // 9, so the text between them, "Admins", is kept.
                        ret = fullName.IndexOf("=", 1);
                        endRet = fullName.IndexOf(",", 1);
                        // Values with no '=' after the first character are skipped.
                        if (-1 == ret)
                        {
                            continue;
                        }
                        sb.Append(fullName.Substring(ret + 1, endRet - ret - 1));
                        sb.Append(',');
                    }
                    // Group names are joined with commas and the trailing comma is removed; no
                    // memberOf values give an empty string.
                    group = sb.Length > 0 ? sb.ToString(0, sb.Length - 1) : string.Empty;
                    // The display name becomes the user's alias.
                    return entry.Properties["displayName"][0].ToString();
                }
                finally
                {
                    // The entry and the searcher wrap directory handles, so both are disposed
                    // whether or not the search succeeded.
                    if (entry != null) entry.Dispose();
                    searcher.Dispose();
                }
            }

            /// <summary>
            /// Escapes the LDAP filter special characters as a backslash plus two hex digits, so
            /// "a*b" becomes "a\2ab"; null or empty input is returned as is.
            /// </summary>
            static string EscapeLdapFilter(string value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return value;
                }
                StringBuilder sb = new StringBuilder();
                foreach (char ch in value)
                {
                    switch (ch)
                    {
                        case '\\': sb.Append("\\5c"); break;
                        case '*': sb.Append("\\2a"); break;
                        case '(': sb.Append("\\28"); break;
                        case ')': sb.Append("\\29"); break;
                        case '\0': sb.Append("\\00"); break;
                        default: sb.Append(ch); break;
                    }
                }
                return sb.ToString();
            }

            #region  组织信息

            /// <summary>
            /// Sequential Unicode layout mirrors the native record, so PtrToStructure reads each
            /// string pointer at the right offset; the field order must not change.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct USER_INFO_10
            {
                public string usri10_name;
                public string usri10_comment;
                public string usri10_usr_comment;
                public string usri10_full_name;
            }
            /// <summary>
            /// Holds the single group-name pointer of a level 0 local-group entry.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct LOCALGROUP_USERS_INFO_0
            {
                public string groupname;
            }

            #endregion

        }
        #endregion

        #region  WindowUser

        /// <summary>
        /// Windows-backed user whose alias and groups are loaded at construction; since each
        /// GetHttpMembership call builds a new instance, every call queries Windows or the
        /// directory again.
        /// </summary>
        class WindowUser : IUser
        {
            string roles;
            string _Alias;
            string _username;

            public WindowUser(string username, string domain, bool isActiveDirectory)
            {
                _username = username;
                if (isActiveDirectory)
                {
                    _Alias = WindowAPI.GetActiveDirectoryUserinfo(username, domain, out roles);
                }
                else
                {
                    _Alias = WindowAPI.GetWindowUserInfo(username, domain, out roles);
                }
            }

            string IUser.Alias
            {
                get { return _Alias; }
            }

            string IUser.Username
            {
                get { return _username; }
            }

            bool IUser.IsInRole(string role)
            {

                // Null or empty role names, and users with no groups, never match.
                if (string.IsNullOrEmpty(role))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(roles))
                {
                    return false;
                }
                // Wrapping both sides in commas matches whole names only: with roles
                // "Admins,Users", role "User" looks for ",User," in ",Admins,Users," and fails.
                // The match is case-sensitive.
                string roleStr = "," + roles + ",";
                return roleStr.IndexOf("," + role + ",") > -1;
            }
        }
        #endregion
    }
}
