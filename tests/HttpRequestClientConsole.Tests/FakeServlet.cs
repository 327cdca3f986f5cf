/*
 * Runs a small HTTP server on a free local port for tests. A background thread takes each request,
 * keeps its body as ASCII text in body, and answers with answer as Shift_JIS bytes and an exact
 * Content-Length. Dispose closes the listener, which makes the waiting call throw and ends the
 * thread. Tests may change answer between requests because it is encoded again for each one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HttpRequestClientConsole.Tests
{
    /// <summary>
    /// Plays the ranking servlet on 127.0.0.1: keeps the last posted body and answers every
    /// request with the chosen text, encoded as Shift_JIS.
    /// </summary>
    class FakeServlet : IDisposable
    {
        public static readonly Encoding shiftJis = registerShiftJis();

        private HttpListener listener = new HttpListener();
        /// <summary>
        /// Port 0 makes the system choose an unused port, which the probe then releases.
        /// </summary>
        public int port = freePort();
        public String answer;
        public String body;

        public FakeServlet(String answer)
        {
            this.answer = answer;
            // The "+" host matches requests whatever host name they carry, so proxied requests for
            // the real URL are answered too.
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public String url
        {
            get { return "http://127.0.0.1:" + port + "/SimpleRankingServer/servlet/rankserv"; }
        }

        private static Encoding registerShiftJis()
        {
            // Shift_JIS is not built into .NET Core, so without the provider GetEncoding would
            // throw.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding("Shift_JIS");
        }

        public static int freePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int freePort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return freePort;
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives. Once Dispose closes the listener it throws,
                    // and the thread returns instead of looping.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request overwrites body, so only the last one stays. ASCII is enough
                // because the client percent-encodes its form values.
                body = new StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd();
                byte[] answerBytes = shiftJis.GetBytes(answer);
                context.Response.ContentLength64 = answerBytes.Length;
                context.Response.OutputStream.Write(answerBytes, 0, answerBytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
