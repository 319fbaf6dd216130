/*
 * Runs a throwaway HTTP server on a free loopback port for tests. A background thread answers
 * incoming requests in order, one per scripted (status, body) pair, and every answer carries the
 * same x-ratelimit-remaining header. Once the pairs run out the thread ends, and later requests
 * get no reply. Requests counts the answers given, and Clients records the distinct remote
 * endpoints so a test can check whether calls shared one client connection.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RUCS2017DatasourceTrengo.Tests
{
    public class TScriptedServer
    {
        public int Requests { get; private set; }
        public string Url { get; }
        public HashSet<string> Clients { get; } = new HashSet<string>();

        public TScriptedServer(string aRateLimitRemaining, params (int Status, string Body)[] aAnswers)
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                foreach (var answer in aAnswers)
                {
                    var context = listener.GetContext();
                    // A HashSet of "address:port" strings, so repeated requests from one endpoint
                    // add one entry.
                    Clients.Add(context.Request.RemoteEndPoint.ToString());
                    var response = context.Response;
                    Requests++;
                    response.StatusCode = answer.Status;
                    response.Headers["x-ratelimit-remaining"] = aRateLimitRemaining;
                    var bytes = Encoding.UTF8.GetBytes(answer.Body);
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding port 0 lets the operating system choose an unused port. The port is read back,
        /// and the listener is stopped to release it for HttpListener.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
