using System.Web;
using System.Web.Security;
using RaltaNo.Common.ExtJs;
using RaltaNo.Users;

namespace RaltaNo.Service.Web
{
    /// <summary>
    /// 登录: checks Username and Password through the UsersManager provider and, when they pass,
    /// sets the forms cookie that Utility.GetCurrentUser then reads.
    /// </summary>
    public class SignInHandler : IHttpHandler
    {
        bool IHttpHandler.IsReusable
        {
            get { return false; }
        }

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            string username = context.Request.Params.Get("Username");
            JsonFormResponse response = new JsonFormResponse(UsersRolesProvider.Instance().CheckPassword(username, context.Request.Params.Get("Password")));
            if (response.IsSucceed)
                FormsAuthentication.SetAuthCookie(username, false);
            else
                response.AddErrorMsg("Password", "用户名或密码错误");
            context.Response.Write(response);
        }
    }
}
