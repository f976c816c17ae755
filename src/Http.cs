/*
 * Serves a small HTTP page on localhost:7788 for viewing plugin logs and editing settings. sendLog
 * feeds a bounded shared queue that GET /log.js drains in batches. GET / returns an HTML page that
 * activate reads once from disk before it starts the listener thread. /settings.js returns the
 * current settings as JSON on GET, and on POST replaces, applies and saves them. One thread
 * handles every request in turn.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BribeZa
{
    class Http
    {
        public static void sendLog(string msg)
        {
            // Keeps at most LOGS_QUEUE_MAX_LENGTH entries; with the limit of 50, adding a 51st
            // message drops the oldest.
            lock (sMessages)
            {
                sMessages.Enqueue(msg);
                while (sMessages.Count > LOGS_QUEUE_MAX_LENGTH)
                    sMessages.Dequeue();
            }
        }

        public static void activate()
        {
            // Loaded before the server thread starts so GET / can serve it; if the file can't be
            // read, sLogHtml stays empty and the page shows a not-found notice instead.
            readHtml();

            Thread httpThread = new Thread(new ThreadStart(StartServer));
            httpThread.Start();
        }

        private static bool readHtml()
        {
            try
            {
                using (FileStream fstream = File.OpenRead(LOG_HTML_FILE))
                {
                    byte[] array = new byte[fstream.Length];
                    // считываем данные
                    fstream.Read(array, 0, array.Length);
                    sLogHtml = Encoding.UTF8.GetString(array);
                    return true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return false;
        }

        private static void StartServer()
        {
            server = new HttpListener();
            // Where HttpListener isn't supported, the thread ends without serving anything.
            if (!HttpListener.IsSupported)
            {
                return;
            }

            server.Prefixes.Add("http://" + LOG_IP + ":" + LOG_PORT + "/");
            server.Start();

            while (server.IsListening)
            {
                // Blocks until the next request arrives, so requests are handled strictly one
                // after another.
                HttpListenerContext ctx = server.GetContext();
                HttpListenerRequest request = ctx.Request;
                try
                {
                    if (request.HttpMethod == "GET")
                    {
                        if (request.RawUrl == "/")
                        {
                            string message = "";
                            if (sLogHtml == "")
                                message = "HTML файл страницы лога не найден";
                            else
                                message = sLogHtml;
                            HttpListenerResponse response = ctx.Response;
                            response.ContentType = "text/html; charset=UTF-8";
                            byte[] buffer = Encoding.UTF8.GetBytes(message);
                            response.ContentLength64 = buffer.Length;
                            using (Stream output = response.OutputStream)
                            {
                                output.Write(buffer, 0, buffer.Length);
                            }
                        }
                        else if (request.RawUrl == "/log.js")
                        {
                            string message = "";
                            lock (sMessages)
                            {
                                // The loop runs for i from 0 through 10, so one poll returns at
                                // most 11 lines; with 30 queued, 11 are sent and 19 remain for the
                                // next poll.
                                for (int i = 0; sMessages.Count > 0 && i <= 10; i++)
                                    message += sMessages.Dequeue() + "\n";
                            }
                            HttpListenerResponse response = ctx.Response;
                            response.ContentType = "text/html; charset=UTF-8";
                            byte[] buffer = Encoding.UTF8.GetBytes(message);
                            response.ContentLength64 = buffer.Length;
                            using (Stream output = response.OutputStream)
                            {
                                output.Write(buffer, 0, buffer.Length);
                            }
                            lock (sMessages)
                            {
                                while (sMessages.Count > LOGS_QUEUE_MAX_LENGTH)
                                    sMessages.Dequeue();
                            }
                        }
                        else if (request.RawUrl == "/settings.js")
                        {
                            HttpListenerResponse response = ctx.Response;
                            response.ContentType = "application/json; charset=UTF-8";
                            byte[] buffer = Encoding.UTF8.GetBytes(Settings.toJson(Settings.sGlobalSettings));
                            response.ContentLength64 = buffer.Length;
                            using (Stream output = response.OutputStream)
                            {
                                output.Write(buffer, 0, buffer.Length);
                            }
                        }
                    }
                    else if (request.HttpMethod == "POST")
                    {
                        string origin = request.Headers["Origin"];
                        // A POST whose Origin header names any other origin is refused with 403; a
                        // request without an Origin header is not stopped here.
                        if (origin != null && origin != "http://" + LOG_IP + ":" + LOG_PORT)
                        {
                            ctx.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                        }
                        else if (request.RawUrl == "/settings.js")
                        {
                            string message;
                            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
                            {
                                message = reader.ReadToEnd();
                            }
                            // The parsed settings replace the global object entirely. Station
                            // bindings are then cleared, and the settings are written to
                            // SETTINGS_FILE so they persist.
                            Settings s = Settings.fromJson(message);
                            Log.TraceInfo(" + АктуализированКонфиг " + Settings.toLogJson(s));

                            string oldWlaIp = Settings.sGlobalSettings.wla_ip;
                            Settings.sGlobalSettings = s;
                            Log.TraceInfo("СбрасываютсяПривязки(Станции) сменой конфига");
                            WaiterBindManager.SetBindFromLocal(null);

                            Settings.writeToFile(Settings.sGlobalSettings, Settings.SETTINGS_FILE);
                            ctx.Response.Close();
                        }
                    }
                    // Other paths and methods fall through to here and get an empty response with
                    // the default status.
                    ctx.Response.Close();
                }
                catch (Exception ex)
                {
                    // A failure is logged and the connection aborted, and the loop moves on to the
                    // next request.
                    Log.log("Ошика hhtp " + ex.Message + " " + ex.StackTrace, "err");
                    ctx.Response.Abort();
                }
            }
        }

        private static Queue<string> sMessages = new Queue<string>();
        private static string sLogHtml = "";

        private static HttpListener server;

        private static readonly string LOG_IP = "localhost";
        private static readonly string LOG_PORT = "7788";
        private static readonly string LOG_HTML_FILE = "Plugins/BribeZaCoster/drateria-client.html";
        private static readonly int LOGS_QUEUE_MAX_LENGTH = 50;
    }
}
