using System.Web;
using RaltaNo.Data;
namespace RaltaNo.Users
{
    public abstract class UsersRolesProvider: ReferProvider
    {
        /// <summary>
        /// Shared name; SessionHandler reads the default settings under this username.
        /// </summary>
        public const string Sharename = "RaltaNo";
        private static UsersRolesProvider objProvider;



        /// <summary>
        /// Lazily created singleton from the "UsersManager" setting; not locked, so two threads can
        /// each create one at the start. A null result is retried on the next call.
        /// </summary>
        public static UsersRolesProvider Instance()
        {

            if (objProvider == null)
                objProvider = Reflection.CreateObject("UsersManager", new object[0]) as UsersRolesProvider;
            return objProvider;
        }

        /// <summary>
        /// Checks the password.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public abstract bool CheckPassword(string username, string password);

        /// <summary>
        /// Gets the HTTP membership.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public abstract IUser GetHttpMembership(HttpContext context);
    }
}
