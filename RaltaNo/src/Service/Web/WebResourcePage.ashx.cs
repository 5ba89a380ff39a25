/*
 * Serves an embedded assembly resource chosen from the request's path segment and the Provider's
 * attributes: it builds the resource's WebResource URL, rewrites the request to that URL and hands
 * the request to AssemblyResourceLoader.
 */
using System;
using System.Web;
using RaltaNo.Common;
using RaltaNo.Data;
using System.Web.Handlers;
using System.Web.UI;

namespace RaltaNo.Service.Web
{
    /// <summary>
    /// 从Provider文件中载入页面资源
    /// </summary>
    public class WebResourcePageHandler : ReferProvider, IHttpHandler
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
        /// 枚举处理对象
        /// </summary>
        /// <param name="context">上下文</param>
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            string name = Utility.GetRequestPrefix(context.Request);
            string prefix = Provider.Attributes["prefix"];
            string suffix = Provider.Attributes["suffix"];
            // With prefix P, suffix js and segment Grid, the name is P.grid.js, or P.Grid.js when
            // lower is "false"; an empty segment gives P.D.js, where D is the "default" attribute.
            string resourceName = string.IsNullOrEmpty(name)?
                string.Format("{0}.{2}.{1}", prefix, suffix, Provider.Attributes["default"])
                : string.Format("{1}.{0}.{2}", Provider.Attributes["lower"] == "false" ? name : name.ToLower(), prefix, suffix);
            // A new Page is created only to reach ClientScript; the rtype attribute names a type
            // whose assembly holds the resource.
            string url = new Page().ClientScript.GetWebResourceUrl(Type.GetType(Provider.Attributes["rtype"]), resourceName);
            int i = url.IndexOf('?');
            // The URL is split at its '?' so the loader gets the path and the query string
            // separately.
            context.RewritePath(url.Substring(0, i), string.Empty, url.Substring(i + 1));
            IHttpHandler handler = new AssemblyResourceLoader();
            handler.ProcessRequest(context);
        }
        #endregion
    }
}
