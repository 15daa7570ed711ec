/*
 * Static helpers: a blocking HTTP download into a file, an error logger that appends a labelled
 * exception dump to a per-user log file, and a fire-and-forget status request carrying a
 * certificate serial number. The status request sends its own startup failures to the logger. The
 * logger builds its text with GetExceptionMessage and swallows any error of its own, so calling it
 * never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace TalriTro
{
    public class Utils
    {
        /// <summary>
        /// Blocks on the asynchronous call through Task.Result, so network or HTTP errors surface
        /// as an AggregateException, and a non-success status fails before the file is created.
        /// FileMode.Create overwrites any existing file at localPath.
        /// </summary>
        public static void DownloadFile(string url, string localPath, string contentType = null)
        {
			using (var client = new HttpClient())
			{
                // The Accept header is added only when a content type is given; otherwise the
                // request is sent without one.
                if (!string.IsNullOrEmpty(contentType))
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
				using (var task = client.GetStreamAsync(url))
				{
					var stream = task.Result;
					using (var fileStream = new FileStream(localPath, FileMode.Create))
					{
						stream.CopyTo(fileStream);
					}
				}

            }
		}

        /// <summary>
        /// Every error inside, including an unwritable path, is swallowed, so a call from a catch
        /// block never raises a second exception. Passing appended as false replaces the whole log
        /// with this single entry.
        /// </summary>
        public static void WriteLog(Exception ex, bool appended = true)
        {
            try
            {
                // Logs go to %AppData%\VELTARA\Logs\VELTARA.log for the current user.
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VELTARA", @"Logs\VELTARA.log");
                System.IO.DirectoryInfo dInfo = new DirectoryInfo(Path.GetDirectoryName(filePath));
                if (!dInfo.Exists)
                {
                    dInfo.Create();
                }
                // A fresh DirectoryInfo reads the directory state again instead of relying on the
                // earlier instance, so the write is attempted only when the directory now exists.
                dInfo = new DirectoryInfo(Path.GetDirectoryName(filePath));
                if (dInfo.Exists)
                {
                    // The entry is "At", the local time, a newline, the dump and another newline.
                    // A null exception gives an empty dump, because GetExceptionMessage returns
                    // null and string.Format writes null as empty text.
                    var logText = string.Format("At {0} {1} " + " {2} {1}", DateTime.Now.ToString(), Environment.NewLine, GetExceptionMessage(ex));
                    if (appended)
                        File.AppendAllText(filePath, logText);
                    else
                        File.WriteAllText(filePath, logText);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns null for a null exception. ex.ToString() already holds the message, any inner
        /// exceptions and the stack trace, and the labelled sections after it add separate copies
        /// of the stack trace, source, throwing method and base exception.
        /// </summary>
        private static string GetExceptionMessage(Exception ex)
        {
            string exMessage = null;
            if (ex != null)
            {
                StringBuilder sb = new StringBuilder();
                try
                {
                    //Thêm Message
                    sb.Append("Message :");
                    sb.Append(Environment.NewLine);
                    sb.Append(ex.ToString());
                    sb.Append(Environment.NewLine);

                    //Thêm Thuộc tính Data 
                    if (ex.Data != null)
                    {
                        foreach (object key in ex.Data)
                        {
                            sb.Append("Data :");
                            sb.Append(key.ToString());
                            sb.Append(Environment.NewLine);
                        }
                    }

                    //Thêm StackTrace
                    if (ex.StackTrace != null)
                    {
                        sb.Append("StackTrace :");
                        sb.Append(Environment.NewLine);
                        sb.Append(ex.StackTrace.ToString());
                        sb.Append(Environment.NewLine);
                    }

                    //Thêm Source
                    if (ex.Source != null)
                    {
                        sb.Append("Source :");
                        sb.Append(Environment.NewLine);
                        sb.Append(ex.Source);
                        sb.Append(Environment.NewLine);
                    }

                    //Thêm TargetSite - Phương thức gây ra exception
                    if (ex.TargetSite != null)
                    {
                        sb.Append("TargetSite :");
                        sb.Append(Environment.NewLine);
                        sb.Append(ex.TargetSite.ToString());
                        sb.Append(Environment.NewLine);
                    }

                    //Thêm Inner exception
                    if (ex.GetBaseException() != null)
                    {
                        sb.Append("Inner Exception :");
                        sb.Append(Environment.NewLine);
                        sb.Append(ex.GetBaseException());
                    }

                    exMessage = sb.ToString();
                }
                finally
                {
                    sb.Clear();
                }
            }
            return exMessage;
        }

        /// <summary>
        /// DownloadStringAsync starts the request and returns at once. The response is never read,
        /// and the client is disposed right after the request starts. Only errors raised while
        /// building the Uri or starting the request reach the catch and the log. certSN goes into
        /// the query text as given.
        /// </summary>
        public static void SIGN_GMON_v1(string certSN)
        {
            try
            {
                string url = string.Format("{0}?scope=opdcrypto,opdlicense,vgcasigner,cryptolib,opdplugin,vgcaocrlookup_plugin,opdlicense_plugin&cert={1}&app=opdcrypto", "https://license.example/__update__/remote_status.php", certSN);
                using (var client = new WebClient())
                {
                    client.DownloadStringAsync(new Uri(url));
                }
            }
            catch (Exception ex)
			{
                WriteLog(ex);
			}
        }
    }
}
