/*
 * Stand-in for the licence server, for running the coach here. It listens on the loopback address
 * it is given (default http://127.0.0.1:5055/) and answers every activate, check or deactivate
 * request with a refusal and its reason. It never grants a licence.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace TelteRio.LicenseServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5055/";
            if (!prefix.EndsWith("/")) prefix += "/";
            string host = new Uri(prefix).Host;
            IPAddress ip;
            if (host != "localhost" && !(IPAddress.TryParse(host, out ip) && IPAddress.IsLoopback(ip)))
            {
                Console.Error.WriteLine("Listen on a loopback address only, e.g. http://127.0.0.1:5055/");
                return 2;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Licence server stand-in on " + prefix + " - refuses every request");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string verb = ctx.Request.Url.AbsolutePath.Trim('/');
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                Console.WriteLine(verb + " " + body);
                string why = verb == "activate" || verb == "check" || verb == "deactivate"
                    ? "licence server stand-in: no licence is granted here"
                    : "unknown request " + verb;
                byte[] answer = Encoding.UTF8.GetBytes("{\"valid\": false, \"why\": \"" + why + "\", \"plan\": \"\", \"daysLeft\": 0, \"message\": \"\"}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = answer.Length;
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        }
    }
}
