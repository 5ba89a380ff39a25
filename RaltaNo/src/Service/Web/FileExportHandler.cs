/*
 * Sends a file from the application's App_Data\Temp folder as a download named Export plus an
 * extension, in chunks of 10 KB. The file name comes from the "file" parameter and the extension
 * from "exp", or from the file name when "exp" is absent. One byte range from a Range header is
 * served with a 206 reply, and any name that resolves outside the Temp folder gets a 404.
 */
using System.Web;
using RaltaNo.Common;
using System.IO;
using System;

namespace RaltaNo.Service.Web
{
    public class FileExportHandler: IHttpHandler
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
            string filename = context.Request.Params.Get("file");
            string exportname = context.Request.Params.Get("exp");
            if (string.IsNullOrEmpty(exportname))
            {
                exportname = Path.GetExtension(filename);
            }
            else
            {
                // Adds the leading dot, so exp=csv gives the download name Export.csv.
                if (!exportname.StartsWith("."))
                {
                    exportname = "." + exportname;
                }
            }
            string folder = Path.GetFullPath(Utility.MapPath("App_Data\\Temp\\"));
            // The trailing separator makes the prefix test below match only inside the folder, not
            // a sibling folder whose name begins with Temp.
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                folder = folder + Path.DirectorySeparatorChar;
            }
            string path = Path.GetFullPath(Utility.MapPath("App_Data\\Temp\\" + filename));
            // The path is combined and normalized first, so a ..\ segment that climbs out of Temp
            // no longer starts with the folder path.
            if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 404;
                return;
            }
            // FileMode.Open throws FileNotFoundException when the file does not exist.
            Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
			{
			    byte[] buffer = new byte[10240];
                context.Response.Clear();
                int i;
                long filelength = stream.Length;
                long lstartpos = 0;
                long lendpos = filelength - 1;
                if (context.Request.Headers["Range"]!=null)
                {
                    context.Response.StatusCode = 206;
                    // "bytes=100-" sends from 100 to the end, "bytes=100-199" the bytes 100 to 199
                    // and "bytes=-100" the last 100; of several ranges only the first is sent.
                    string[] range = context.Request.Headers["Range"].Replace("bytes=", "").Split(',')[0].Split('-');
                    if (range[0] == "")
                    {
                        // On a 1000-byte file, bytes=-100 gives start 900, end 999, Content-Length
                        // 100 and Content-Range bytes 900-999/1000; a suffix longer than the file
                        // starts at 0.
                        lstartpos = Math.Max(0, filelength - long.Parse(range[1]));
                    }
                    else
                    {
                        lstartpos = long.Parse(range[0]);
                        // An end beyond the file is clamped to its last byte.
                        if (range[1] != "") lendpos = Math.Min(lendpos, long.Parse(range[1]));
                    }
                }
                if (context.Response.StatusCode == 206)
                {
                    context.Response.AddHeader("Content-Range", "bytes " + lstartpos.ToString() + "-" + lendpos.ToString() + "/" + filelength.ToString());
                }
                context.Response.AddHeader("Content-Length", (lendpos + 1 - lstartpos).ToString());
                context.Response.ContentType = "application/octet-stream";
                context.Response.AddHeader("Content-Disposition",string.Format("attachment; filename=Export{0}",exportname));
                stream.Position = lstartpos;
                filelength = lendpos + 1 - lstartpos;
                while (filelength > 0)
                {
                    if (context.Response.IsClientConnected)
                    {
                        // Reads whichever is smaller, the buffer size or the bytes still owed.
                        i = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, filelength));
                        context.Response.OutputStream.Write(buffer, 0, i);
                        context.Response.Flush();
                        filelength = filelength - i;
                    }
                    else
                    {
                        // A disconnected client ends the loop early.
                        filelength = -1;
                    }
                }
                // Response.End stops the request by throwing ThreadAbortException, so the finally
                // block is what closes the stream.
                context.Response.End();
			}
			finally
			{
			    stream.Close();
			}
        }
        #endregion

    }
}
