using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using RaltaNo.Users;

namespace RaltaNo.Common
{
    /// <summary>
    /// 公共工具方法
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Maps "~/a/b", "a\b" or "/a" to a file path under the application's folder; the Windows
        /// service has no HttpContext, so the folder is always the AppDomain's base directory.
        /// </summary>
        public static string MapPath(string path)
        {
            string relative = path.TrimStart('~').Replace('\\', '/').TrimStart('/');
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Segment 1 of the app-relative path: "ely" of "~/ent/ely/find".
        /// </summary>
        public static string GetRequestPrefix(HttpRequest request)
        {
            return GetRequestPrefix(request, 1);
        }

        /// <summary>
        /// Segment index of the app-relative path, without its extension: "~/ent/ely/update/mgr"
        /// gives 0 "ent", 1 "ely", 2 "update", 3 "mgr"; "" where there is none.
        /// </summary>
        public static string GetRequestPrefix(HttpRequest request, int index)
        {
            string[] segments = request.AppRelativeCurrentExecutionFilePath.TrimStart('~', '/').Split('/');
            return index < segments.Length ? Path.GetFileNameWithoutExtension(segments[index]) : string.Empty;
        }

        public static int IntParse(string value, int defaultValue)
        {
            int result;
            return int.TryParse(value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// The member of the default's enum named by value (any case), else the default.
        /// </summary>
        public static object EnumParse(string value, Enum defaultValue)
        {
            foreach (string name in Enum.GetNames(defaultValue.GetType()))
            {
                if (string.Equals(name, value, StringComparison.OrdinalIgnoreCase))
                    return Enum.Parse(defaultValue.GetType(), name);
            }
            return defaultValue;
        }

        public static void Each<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
                action(item);
        }

        public static IUser GetCurrentUser()
        {
            return UsersRolesProvider.Instance().GetHttpMembership(HttpContext.Current);
        }

        /// <summary>
        /// The signed-in user's Username, null when nobody is signed in.
        /// </summary>
        public static string GetCurrentUsername()
        {
            IUser user = GetCurrentUser();
            return user == null ? null : user.Username;
        }

        /// <summary>
        /// The stored form of a password: "salt:hash", the salt's text and the PBKDF2 hash of the
        /// password with it (behind "RaltaNo:", which gives any salt, even the empty one of an
        /// unknown user, the eight bytes that PBKDF2 needs); a new random salt when salt is null.
        /// </summary>
        public static string HashPassword(string password, string salt = null)
        {
            if (salt == null)
            {
                byte[] random = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(random);
                salt = Convert.ToBase64String(random);
            }
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes("RaltaNo:" + salt), 10000))
                return salt + ":" + Convert.ToBase64String(pbkdf2.GetBytes(32));
        }

        /// <summary>
        /// A handler that writes the embedded resource name of type's assembly, 404 when absent.
        /// </summary>
        public static IHttpHandler GetResourceHandler(Type type, string name)
        {
            return new ResourceHandler(type, name);
        }

        private class ResourceHandler : IHttpHandler
        {
            private readonly Type type;
            private readonly string name;

            public ResourceHandler(Type type, string name)
            {
                this.type = type;
                this.name = name;
            }

            public bool IsReusable
            {
                get { return false; }
            }

            public void ProcessRequest(HttpContext context)
            {
                using (Stream stream = type.Assembly.GetManifestResourceStream(name))
                {
                    if (stream == null)
                    {
                        context.Response.StatusCode = 404;
                        return;
                    }
                    context.Response.ContentType = MimeMapping.GetMimeMapping(name);
                    stream.CopyTo(context.Response.OutputStream);
                }
            }
        }
    }
}
