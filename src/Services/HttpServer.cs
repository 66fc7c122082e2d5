using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoRel.OAIRSOpenAPIDesktop.Services
{
    internal class HttpServer
    {
        public  static string codeUrl;
        public static HttpListener listener;
        // Where your response data will be stored
        public static string pageData = "<!DOCTYPE><html>" +
            "  <head> " +
            "<meta http-equiv=\"refresh\" content=\"0; url=https://invoices.example/return-to-software\" />" +
            "  </head>" +
            "  <body>" +
            "  </body></html>";

        public static string GetCodeUrl() { return codeUrl; }

        /// <summary>
        /// Serves requests until one carries an authorization code or asks for favicon.ico. Every
        /// request, including the last, gets the refresh page.
        /// </summary>
        public static async Task HandleIncomingConnections(HttpListener listener)
        {
            bool runServer = true;
            while (runServer)
            {
                // Waits for a client
                HttpListenerContext ctx = await listener.GetContextAsync();
                // Gets the info about the client
                HttpListenerRequest req = ctx.Request;
                HttpListenerResponse resp = ctx.Response;

                string strReq = req.Url.ToString();
                // The full URL, query included, is kept and later returned by GetCodeUrl.
                if (strReq.Contains("code="))
                    codeUrl = strReq;
                // If we receive the response we do not want to receive we break the loop
                if (strReq.Contains("favicon.ico") || (codeUrl != null && codeUrl.Contains("code=")))
                    runServer = false;


                // Print out some info about the request
                Console.WriteLine(req.Url.GetLeftPart(UriPartial.Path));
                Console.WriteLine(req.HttpMethod);
                Console.WriteLine(req.UserHostName);
                Console.WriteLine(req.UserAgent);
                Console.WriteLine();

                // Writes our response to the client by converting the string to byte array and
                // writing it to the output stream of the response
                byte[] data = System.Text.Encoding.UTF8.GetBytes(pageData);
                resp.ContentType = "text/html";
                resp.ContentEncoding = System.Text.Encoding.UTF8;
                resp.ContentLength64 = data.LongLength;
                await resp.OutputStream.WriteAsync(data, 0, data.Length);
                resp.Close();
            }
        }

        /// <summary>
        /// Blocks the calling thread, polling once a second, until the handler loop ends. The
        /// returned task is therefore already completed.
        /// </summary>
        public static Task Listener()
        {
            // Create the HttpListener for listening to the port and then start it
            listener = new HttpListener();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(ConstDef.OALocalIRSRedirectUri + "/");
            listener.Start();

            // Created a task that do the handling on the listener
            Task listenerTask = HandleIncomingConnections(listener);
            while (!listenerTask.IsCompleted)
            {
                Thread.Sleep(1000);
            }
            // Once that it is done we do do some clean up
            listener.Close();

            return listenerTask;
        }
    }
}
