/*
 * Runs the site for end-to-end tests. The constructor copies site/, starts start.sh with
 * environment settings, and waits until /constr answers 200. Call and Status send GETs or form
 * POSTs through a given client. Dispose stops the process and removes the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace RaltaNo.Tests
{
    /// <summary>
    /// The site as the README starts it (start.sh, on 127.0.0.1:18080), on a copy of site/ with a
    /// fresh database.
    /// </summary>
    public class Site : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "raltano-site-" + Guid.NewGuid());
        private readonly Process process;

        public Site()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up parent folders until one holds start.sh. TrimEnd('/') lets GetDirectoryName
            // step past a trailing slash.
            while (!File.Exists(Path.Combine(root, "start.sh")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            Process.Start("cp", string.Format("-r \"{0}/site\" \"{1}\"", root, Folder)).WaitForExit();
            // Without this delete the site would start on the database copied from site/.
            File.Delete(Path.Combine(Folder, "App_Data/RaltaNo/RaltaNo.db"));
            ProcessStartInfo start = new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = root, UseShellExecute = false };
            start.EnvironmentVariables["SKIP_BUILD"] = "1";
            start.EnvironmentVariables["PORT"] = "18080";
            start.EnvironmentVariables["FASTCGI_PORT"] = "19000";
            start.EnvironmentVariables["SITE_DIR"] = Folder;
            process = Process.Start(start);
            // Polls at most 120 times, 500 ms apart (about a minute). Status gives 0 while nothing
            // listens. The constructor returns even if the site never answers.
            for (int i = 0; i < 120 && Status(new HttpClient(), "/constr") != 200; i++)
                Thread.Sleep(500);
        }

        public static HttpClient Client()
        {
            // Each client has its own cookie container, so sign-ins and sessions do not leak
            // between clients.
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        }

        private static HttpResponseMessage Send(HttpClient client, string path, string form, string range = null)
        {
            // A null form means GET; any form, even empty, means POST.
            HttpRequestMessage request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, "http://127.0.0.1:18080" + path);
            if (form != null)
                request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
            if (range != null)
                request.Headers.Add("Range", range);
            // Blocks on the task, so connection failures surface as AggregateException, which
            // Status catches.
            return client.SendAsync(request).Result;
        }

        /// <summary>
        /// The body of a GET, or of a POST of form ("a=1&amp;b=2", sent as it is) when given.
        /// </summary>
        public static string Call(HttpClient client, string path, string form = null, string range = null)
        {
            return Send(client, path, form, range).Content.ReadAsStringAsync().Result;
        }

        public static int Status(HttpClient client, string path)
        {
            try
            {
                return (int)Send(client, path, null).StatusCode;
            }
            catch (AggregateException)
            {
                // 0 stands for no response at all, as opposed to an HTTP status.
                return 0;
            }
        }

        public void Dispose()
        {
            // Waits up to 10 s for the process to end before deleting the folder it serves.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit(10000);
            Directory.Delete(Folder, true);
        }
    }
}
