/*
 * Exposes the request's authenticated principal as a user whose alias and username are both the
 * identity name. Role checks go straight to that principal, and every password check is refused.
 */
using System.Security.Principal;

using RaltaNo.Users;
using System.Web;

namespace RaltaNo.Configuration.Security
{
    class PrincipaUsersRolesProvider : UsersRolesProvider
    {
        public override bool CheckPassword(string username, string password)
        {
            // Every username and password pair is rejected, whatever the values.
            return false;
        }

        public override IUser GetHttpMembership(HttpContext context)
        {
            // Anonymous requests yield null, so callers must treat a missing user as not signed
            // in.
            if (context.User.Identity.IsAuthenticated)
            {
                return new PrincipaUser(context.User);
            }
            return null;
        }

        class PrincipaUser : IUser
        {
            IPrincipal principal;

            public PrincipaUser(IPrincipal principal)
            {
                this.principal = principal;
            }

            string IUser.Alias
            {
                get { return principal.Identity.Name; }
            }

            string IUser.Username
            {
                get { return principal.Identity.Name; }
            }

            bool IUser.IsInRole(string role)
            {
                return principal.IsInRole(role);
            }
        }
    }
}
