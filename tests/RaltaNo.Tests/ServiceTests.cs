/*
 * Writes a service.config with two entries and checks what the window service configuration builds
 * from it. Only the entry whose type derives from ServiceBase should become a service. That
 * service gets a Provider carrying the entry's name and attributes, and EventKey reads "RaltaNo"
 * when the entry sets none.
 */
using System.IO;
using System.ServiceProcess;
using RaltaNo.Common;
using RaltaNo.Data;
using Xunit;

namespace RaltaNo.Tests
{
    public class SampleService : ServiceBase
    {
        /// <summary>
        /// The configuration is expected to fill this property on each service it creates.
        /// </summary>
        public Provider Provider { get; set; }
    }

    public class ServiceTests
    {
        [Fact]
        public void GetServiceCreatesTheListedServices()
        {
            Directory.CreateDirectory(Utility.MapPath("~/App_Data/RaltaNo"));
            File.WriteAllText(Utility.MapPath("~/App_Data/RaltaNo/service.config"), @"<services>
  <add name=""Sample"" type=""RaltaNo.Tests.SampleService, RaltaNo.Tests"" Interval=""5"" />
  <add name=""Other"" type=""System.Text.StringBuilder"" EventKey=""Mine"" />
</services>");
            ServiceBase[] services = RaltaNo.Service.Window.Configuration.GetService();
            // The StringBuilder entry must not appear, leaving exactly one service.
            SampleService service = Assert.IsType<SampleService>(Assert.Single(services));
            Assert.Equal("Sample", service.Provider.Name);
            Assert.Equal("5", service.Provider.Attributes["Interval"]);
            Assert.Equal("RaltaNo", service.Provider.Attributes["EventKey"]);
        }
    }
}
