// Stand-in for Trengo's contacts API (GET /api/v2/contacts?page=N with a bearer token and a rate limit),
// serving the contacts of a JSON file on this machine, since Trengo can't be reached here.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace TrengoApi
{
    public class TTrengoApiServer
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly JArray mContacts;
        private readonly string mToken;
        private readonly int mPageSize;
        private readonly int mRequestsPerWindow;
        private readonly TimeSpan mWindow;
        private DateTime mWindowStart;
        private int mWindowRequests;

        public string ContactsUrl { get; }

        public TTrengoApiServer(string aContactsFile, string aToken, int aPort, int aPageSize = 25, int aRequestsPerWindow = 60, int aWindowSeconds = 60)
        {
            mContacts = JArray.Parse(File.ReadAllText(aContactsFile));
            mToken = aToken;
            mPageSize = aPageSize;
            mRequestsPerWindow = aRequestsPerWindow;
            mWindow = TimeSpan.FromSeconds(aWindowSeconds);
            ContactsUrl = $"http://127.0.0.1:{aPort}/api/v2/contacts";
            mListener.Prefixes.Add($"http://127.0.0.1:{aPort}/");
        }

        public void Start()
        {
            mListener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Answer(mListener.GetContext());
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext aContext)
        {
            var request = aContext.Request;
            var response = aContext.Response;
            var now = DateTime.UtcNow;
            if (now - mWindowStart >= mWindow)
            {
                mWindowStart = now;
                mWindowRequests = 0;
            }
            mWindowRequests++;
            response.Headers["x-ratelimit-remaining"] = Math.Max(0, mRequestsPerWindow - mWindowRequests).ToString();

            object body;
            if (mWindowRequests > mRequestsPerWindow)
            {
                response.StatusCode = 429;
                response.Headers["Retry-After"] = Math.Ceiling((mWindowStart + mWindow - now).TotalSeconds).ToString();
                body = new { message = "Too Many Attempts." };
            }
            else if (request.Headers["Authorization"] != $"Bearer {mToken}")
            {
                response.StatusCode = 401;
                body = new { message = "Unauthenticated." };
            }
            else
            {
                int.TryParse(request.QueryString["page"], out var page);
                page = Math.Max(page, 1);
                var next = page * mPageSize < mContacts.Count ? $"{ContactsUrl}?page={page + 1}" : null;
                body = new { data = mContacts.Skip((page - 1) * mPageSize).Take(mPageSize), links = new { next } };
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public static void Main(string[] aArgs)
        {
            var server = new TTrengoApiServer(aArgs[0], aArgs[1], 5080, aArgs.Length > 2 ? int.Parse(aArgs[2]) : 25);
            server.Start();
            Console.WriteLine($"Serving {aArgs[0]} at {server.ContactsUrl}; Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
