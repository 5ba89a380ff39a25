/*
 * Creates the Windows services listed in ~/App_Data/RaltaNo/service.config: each provider's type
 * is created by reflection, handed its Provider through a Provider property, and kept only if it
 * derives from ServiceBase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using RaltaNo.Common;
using RaltaNo.Data;

namespace RaltaNo.Service.Window
{
    public class Configuration
    {
        /// <summary>
        /// Gets the services.
        /// </summary>
        /// <returns></returns>
        public static ServiceBase[] GetService()
        {

            var list = new List<ServiceBase>();
            ProviderConfiguration config =
                    ProviderConfiguration.GetProviderFile(
                        Utility.MapPath("~/App_Data/RaltaNo/service.config"));
            // One table is reused, and its Provider entry is overwritten on each pass before
            // SetProperty reads it.
            Hashtable para = new Hashtable();
            var enumerator = config.Providers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Provider pr = enumerator.Value as Provider;
                // Providers without an EventKey get "RaltaNo", so each service has a value to
                // use.
                if (string.IsNullOrEmpty(pr.Attributes["EventKey"]))
                {
                    pr.Attributes["EventKey"] = "RaltaNo";
                }
                para["Provider"] = pr;
                object o = Activator.CreateInstance(Type.GetType(pr.Type));
                Reflection.SetProperty(o, para);
                // Objects that are not a ServiceBase are still created and configured, but they
                // are left out of the result.
                if (o is ServiceBase service)
                {
                    list.Add(service);
                }
            }
            return list.ToArray();

        }
        
    }
}
