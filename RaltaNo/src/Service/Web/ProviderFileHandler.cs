/*
 * Routes a request to a handler chosen by one segment of its path, looking that segment up among
 * the providers of an XML provider file, optionally within a group. The matching provider's type
 * is created by reflection, handed the provider through its Provider property, and run as an
 * IHttpHandler on the same context. No segment or no matching provider yields 404. When built
 * without a file, the handler reads its file, group and segment index from its own Provider's
 * attributes.
 */
using System;
using System.Collections;
using System.Web;
using RaltaNo.Common;
using RaltaNo.Data;

namespace RaltaNo.Service.Web
{
    /// <summary>
    /// 依托于Provider config文件的Handler
    /// </summary>
    public class ProviderFileHandler : ReferProvider, IHttpHandler
    {
        /// <summary>
        /// providerfile in application path.
        /// </summary>
        private string ProviderFile;


        /// <summary>
        /// Segment index passed to Utility.GetRequestPrefix; it defaults to 1, and 1 is also the
        /// fallback given to IntParse for the PrefixIndex attribute.
        /// </summary>
        private int PrefixIndex = 1;

        /// <summary>
        /// Empty means the file is read through the GetProviderFile overload that takes no group.
        /// </summary>
        private string Group =string.Empty;

        public ProviderFileHandler(string providerFile)
        {
            this.ProviderFile = providerFile;
        }

        public ProviderFileHandler(string providerFile, string group)
            : this(providerFile)
        {
            Group = group;
        }

        public ProviderFileHandler(string providerFile, string group, int prefixIndex)
            : this(providerFile, group)
        {
            PrefixIndex = prefixIndex;
        }

        public ProviderFileHandler(string providerFile, int prefixIndex)
            : this(providerFile)
        {
            this.PrefixIndex = prefixIndex;
        }

        internal ProviderFileHandler() { }

        bool IHttpHandler.IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// 寻找Handler并且调用其处理程序
        /// </summary>
        /// <param name="context"></param>
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            // When no constructor supplied a file, the settings come from this instance's
            // Provider, so that Provider must be set before the request runs.
            if (string.IsNullOrEmpty(ProviderFile))
            {
                PrefixIndex = Utility.IntParse(Provider.Attributes["PrefixIndex"], 1);
                ProviderFile = Provider.Attributes["ProviderFile"];
                Group = Provider.Attributes["Group"];
            }
            string path = Utility.GetRequestPrefix(context.Request,PrefixIndex);
            if (!string.IsNullOrEmpty(path))
            {
                ProviderConfiguration config =
                    string.IsNullOrEmpty(Group) ? ProviderConfiguration.GetProviderFile(context.Server.MapPath(ProviderFile)): ProviderConfiguration.GetProviderFile(context.Server.MapPath(ProviderFile),Group);
                    
                Provider pr = config.Providers[path] as Provider;
                if (pr != null)
                {
                    Hashtable para = new Hashtable();
                    para["Provider"] = pr;
                    // The provider's Type string must resolve through Type.GetType, and the type
                    // needs a public parameterless constructor and must implement IHttpHandler.
                    object instance = Activator.CreateInstance(Type.GetType(pr.Type));
                    if (instance != null)
                        Reflection.SetProperty(instance, para);
                    IHttpHandler handler = instance as IHttpHandler;
                    handler.ProcessRequest(context);
                    return;
                }
            }
            context.Response.StatusCode = 404;
        }
    }

    /// <summary>
    /// The top ProviderFileHandler that web.config creates: no one hands it a Provider, so it
    /// takes its file directly, ~/App_Data/RaltaNo/handler.xml, and the request's first segment
    /// names the handler.
    /// </summary>
    public class WebProviderFileHandler : ProviderFileHandler
    {
        public WebProviderFileHandler() : base("~/App_Data/RaltaNo/handler.xml", 0) { }
    }
}
