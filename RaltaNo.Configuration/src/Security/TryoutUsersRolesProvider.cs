/*
 * Accepts any password and turns each authenticated request into a user whose alias and username
 * are both the identity name and who holds no role.
 */
using System.Web;
using RaltaNo.Users;

namespace RaltaNo.Configuration.Security
{
    class TryoutUsersRolesProvider : UsersRolesProvider
    {
        public override bool CheckPassword(string username, string password)
        {
            // True for any input, including null or empty values.
            return true;
        }

        public override IUser GetHttpMembership(HttpContext context)
        {
            if (context.User.Identity.IsAuthenticated)
            {
                return new TryoutUser(context.User.Identity.Name);
            }
            return null;
        }

        class TryoutUser : IUser
        {
            string username;

            public TryoutUser(string username)
            {
                this.username = username;
            }

            string IUser.Alias
            {
                get { return username; }
            }

            string IUser.Username
            {
                get { return username; }
            }

            bool IUser.IsInRole(string role)
            {
                // Every role check fails, whatever the role name.
                return false;
            }
        }
    }
}
