// Stand-in for the maker's licence server (the online key check of the add-in's ActivationService,
// GET <url>?k=<key>), which is not part of this repository. It listens on http://127.0.0.1:<port>/
// and refuses every request: 403 Forbidden, whatever the key. The add-in reads a refusal as a
// failed check (no key is accepted or cached through it).
// usage: licence-server [--port 18791]   then set LicenceServerUrl to http://127.0.0.1:18791/aip.php
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenceServer
{
    public sealed class RefusingLicenceServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private int requests;

        public RefusingLicenceServer(int port)
        {
            Url = "http://127.0.0.1:" + port + "/aip.php";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "licence-server" }.Start();
        }

        public string Url { get; }

        /// <summary>How many requests were refused so far.</summary>
        public int Requests => Volatile.Read(ref requests);

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Interlocked.Increment(ref requests);
                try
                {
                    byte[] body = Encoding.UTF8.GetBytes("refused");
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "text/plain";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 18791;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            }
            using (RefusingLicenceServer server = new RefusingLicenceServer(port))
            {
                Console.WriteLine("licence server (refuses every key): " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
