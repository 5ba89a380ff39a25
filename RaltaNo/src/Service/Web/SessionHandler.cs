/*
 * Stores session blobs and per-user settings in the database and picks the action from the
 * request's path segment. "get" returns the stored session text for an ID as XML, and "set" saves
 * the request body under a new GUID and returns that GUID. "setstatus" writes one Key/Value
 * setting of a Group for the current user, and "getstatus" returns a group's settings as a JSON
 * object. Any other segment just returns a fresh GUID.
 */
using System;
using System.Collections;
using System.Data;
using System.Web;
using RaltaNo.Common;
using RaltaNo.Data;
using RaltaNo.Data.Serialization;
using RaltaNo.Data.Sql;
using RaltaNo.Users;
using System.IO;
namespace RaltaNo.Service.Web
{
    /// <summary>
    /// 分布式Session,实现SessionStateStoreProvider接口时会导致无法重写分页，暂时使用一般处理程序解决。
    /// </summary>
    public class SessionHandler : IHttpHandler
    {
        #region IHttpHandler 成员
        /// <summary>
        /// 获取一个值，该值指示其他请求是否可以使用 <see cref="T:System.Web.IHttpHandler"></see> 实例。
        /// </summary>
        /// <value><c>true</c> IsReusable 如果 可以; <c>false</c> IsReusable 如果 不可以.</value>
        /// <returns>若其他请求可以使用，则为 true；否则为 false。</returns>
        bool IHttpHandler.IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// {0}, {1} and so on are numbered parameters filled from the arguments that follow the
        /// statement in each sqler call; {pfx} is left for the sqler to resolve.
        /// </summary>
        private const string GetSession = "SELECT Session FROM {pfx}SysSession WHERE ID ={0}";

        private const string InsertSession = "INSERT INTO  {pfx}SysSession (ID,Session)VALUES({0},{1})";

        private const string GetStatus = "SELECT [Key],[Value] FROM {pfx}SysStatus WHERE [Group] ={0} AND Username={1}";

        private const string InsertStatus = "INSERT INTO {pfx}SysStatus ([Key],[Group],[Value],[Username])VALUES({0},{1},{2},{3})";

        /// <summary>
        /// The placeholders are numbered to match InsertStatus's order of key, group, value and
        /// username, so both calls pass the same argument list.
        /// </summary>
        private const string UpdateStatus = "Update {pfx}SysStatus Set [Value] ={2} WHERE [Group] ={1} AND Username={3} AND [Key] = {0}";
        /// <summary>
        /// 枚举处理对象
        /// </summary>
        /// <param name="context">上下文</param>
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            ISqler sqler = DataProvider.Instance().Sqler();
            switch (Utility.GetRequestPrefix(context.Request).ToLower())
            {
                case "get":
                    {
                        context.Response.ContentType = "text/xml";
                        // new Guid throws when ID is missing or is not a GUID.
                        context.Response.Write(sqler.ExecuteScalar(GetSession, new Guid(context.Request.Params.Get("ID"))));
                    }
                    break;
                case "set":
                    {
                        StreamReader reader = new StreamReader(context.Request.InputStream);
                        Guid id = Guid.NewGuid();
                        // Each "set" adds a new row; this handler never updates an existing
                        // session.
                        sqler.ExecuteNonQuery(InsertSession, id, reader.ReadToEnd());
                        reader.Close();
                        context.Response.Write(id);
                    }
                    break;
                case "setstatus":
                    {
                        string group = context.Request.Params.Get("Group");
                        string key = context.Request.Params.Get("Key");
                        string value = context.Request.Params.Get("Value");
                        // Updates first and inserts only when no row for this key, group and user
                        // was changed.
                        if (sqler.ExecuteNonQuery(UpdateStatus, key, group, value, Utility.GetCurrentUsername()) == 0)
                        {
                            sqler.ExecuteNonQuery(InsertStatus, key, group, value, Utility.GetCurrentUsername());
                        }

                    }
                    break;
                case "getstatus":
                    {
                        string group = context.Request.Params.Get("Group");
                        DataTable dt = sqler.ExecuteTable(GetStatus, group, Utility.GetCurrentUsername());
                        if (dt.Rows.Count == 0)
                        {
                            // When the user has no settings in the group, the rows stored under
                            // the shared "RaltaNo" username serve as defaults.
                            dt = sqler.ExecuteTable(GetStatus, group, UsersRolesProvider.Sharename);
                        }
                        Hashtable ht = new Hashtable();
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // Column 0 is Key and column 1 is Value; if a key repeats, the last
                            // row's value wins.
                            ht[dt.Rows[i][0]] = dt.Rows[i][1];
                        }
                        context.Response.Write(JsonSerializer.Serialize(ht));
                    }
                    break;
                default:
                    context.Response.Write(Guid.NewGuid());
                    break;
            }
        }
        #endregion
    }
}
