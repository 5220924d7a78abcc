// Stand-in of Discord's webhook endpoint: listens on the loopback URL given as its argument,
// answers every POST with 204 and prints each JSON body. Not Discord.
using System;
using System.IO;
using System.Net;

namespace WebhookReceiver
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("Usage: WebhookReceiver.exe http://127.0.0.1:<port>/"); return 2; }
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0].EndsWith("/") ? args[0] : args[0] + "/");
            listener.Start();
            Console.WriteLine("Webhook receiver listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream)) Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                context.Response.StatusCode = context.Request.HttpMethod == "POST" ? 204 : 405;
                context.Response.Close();
            }
        }
    }
}
