/*
 * Writes a JSON array of the provider names, the keys, found in ~/App_Data/RaltaNo/sqldata.xml,
 * serializing each key in turn.
 */
using System.Web;
using RaltaNo.Common;
using RaltaNo.Data;
using RaltaNo.Data.Serialization;
using System.Text;
using System.Collections;

namespace RaltaNo.Service.Web
{
    internal class ConStringHandler : IHttpHandler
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
            context.Response.Write('[');
            StringBuilder sb = new StringBuilder();
            ProviderConfiguration config = ProviderConfiguration.GetProviderFile(Utility.MapPath("~/App_Data/RaltaNo/sqldata.xml"));
            IDictionaryEnumerator enumerator = config.Providers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Every key is written after a comma and the first character is skipped on output,
                // so keys A and B become ,A,B in the buffer (each serialized) and [A,B] in the
                // response.
                sb.Append(',');
                JsonSerializer.Serialize(enumerator.Key,sb);
            }
            // With no providers the buffer stays empty and the response is just [].
            if (sb.Length > 0)
            {
                context.Response.Write(sb.ToString(1,sb.Length-1));
            }
            context.Response.Write(']');
            
        }
        #endregion
    }
}
