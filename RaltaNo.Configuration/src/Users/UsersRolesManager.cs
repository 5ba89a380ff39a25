/*
 * Checks passwords and roles against user records in the SysUser table through the shared ISqler.
 * Passwords are compared by rehashing the input with the salt kept in the stored value. Each
 * authenticated request loads a SysUser whose role mask answers role checks, with role names
 * mapped to bit values through SysRoles.
 */
using System;
using System.Web;

using RaltaNo.Common;
using RaltaNo.Data;
using RaltaNo.Data.Sql;
using RaltaNo.Users;

namespace RaltaNo.Configuration.Users
{
    class UsersRolesManager : UsersRolesProvider
    {
        /// <summary>
        /// 程序提供者
        /// </summary>
        ISqler sqler = DataProvider.Instance().Sqler();

        /// <summary>
        /// 用户管理的构造函数
        /// </summary>
        public UsersRolesManager()
        { }


        private const string SqlUsers = @"
            SELECT tUser.Username,tUser.Roles,tUser.Alias
            FROM {pfx}SysUser tUser 
            WHERE tUser.Username={0}";

        private const string SqlRoles = "SELECT RoleId FROM {pfx}SysRoles WHERE RoleName={0}";
        private const string SqlCheckPwd = "SELECT Password FROM {pfx}SysUser WHERE Username={0}";

        public override bool CheckPassword(string username, string password)
        {
            if (!string.IsNullOrEmpty(password))
            {
                // The part of the stored value before the first ':' is fed back as the salt, so
                // the stored string must be in the form HashPassword returns; an unknown user
                // gives an empty string. Empty or null passwords fail without a query.
                string pwd = Convert.ToString(sqler.ExecuteScalar(SqlCheckPwd, username));
                if (pwd == Utility.HashPassword(password, pwd.Split(':')[0]))
                {
                    return true;
                }
            }
            return false;
        }

        public override IUser GetHttpMembership(HttpContext context)
        {
            if (context.User.Identity.IsAuthenticated)
            {
                return new SysUser(context.User.Identity.Name);
            }
            return null;
        }

        /// <summary>
        /// 系统用户
        /// </summary>
        class SysUser : IUser
        {
            /// <summary>
            /// 程序提供者
            /// </summary>
            ISqler sqler = DataProvider.Instance().Sqler();

            #region  实体字段

            private int _Roles;

            public int Roles
            {
                get { return _Roles; }
                set { _Roles = value; }
            }

            private string _Alias;

            #endregion

            string username;

            public SysUser(string Username)
            {
                var data = sqler.ExecuteSingle(SqlUsers, Username);
                // An unknown username leaves username "?", no alias and a role mask of 0.
                if (data.Count>0)
                {
                    username = string.Format("{0}", data["Username"]);
                    _Alias = string.Format("{0}", data["Alias"]);
                    _Roles = Convert.ToInt32(data["Roles"]);
                }
                else
                {
                    username = "?";
                }
            }


            #region IUser 成员

            string IUser.Alias { get { return _Alias; } }

            string IUser.Username { get { return username; } }

            bool IUser.IsInRole(string role)
            {
                int rmapping = Roles;
                // Bit 1 acts as a grant-all flag: any role name matches.
                if ((rmapping & 1) > 0) return true;

                if (rmapping > 1)
                {
                    object val = sqler.ExecuteScalar(SqlRoles, role);
                    if (val != null)
                    {
                        int role_id = (int)val;
                        if (role_id > 1)
                        {
                            // A role passes only when all its bits are set in the mask: with Roles
                            // 6 and RoleId 4, 6 & 4 is 4 and the check passes, while RoleId 8
                            // fails. Role ids of 1 or less, and unknown role names, never match.
                            return ((rmapping & role_id) == role_id);
                        }
                    }
                }
                return false;
            }
            #endregion
        }
    }
}
