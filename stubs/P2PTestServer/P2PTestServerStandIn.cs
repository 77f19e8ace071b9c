// Stand-in for the debug rendezvous server of the P2P test (P2PTester posts and reads peer records at the
// "p2p-test-server" setting; the server is not in src): an HTTP server on this machine that keeps the records.
// POST user=ID&data=PEERDATA (form-encoded) stores or refreshes ID's record and answers {"result":"ok"}; GET answers
// {"result":"ok","data":[[ID,PEERDATA],...]} with the records posted in the last 30 s (the tester posts every 10 s).
// Every answer is application/json; a request it can't serve gets {"result":"error","message":...}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace P2PTestServer
{
    public sealed class P2PTestServerStandIn
    {
        static readonly TimeSpan Keep = TimeSpan.FromSeconds(30);

        readonly HttpListener listener = new HttpListener();
        readonly string path;
        readonly Dictionary<string, (string data, DateTime posted)> records = new Dictionary<string, (string, DateTime)>();

        P2PTestServerStandIn(Uri url)
        {
            path = url.AbsolutePath;
            listener.Prefixes.Add(url.GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            new Thread(Run) { IsBackground = true, Name = "P2P test server stand-in" }.Start();
        }

        // Serves url (http://host:port/path); null when its port is taken, e.g. by another process's server.
        public static P2PTestServerStandIn Start(string url)
        {
            try
            {
                return new P2PTestServerStandIn(new Uri(url));
            }
            catch (HttpListenerException)
            {
                return null;
            }
        }

        public void Stop()
        {
            listener.Close();
        }

        void Run()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                string answer;
                try
                {
                    answer = Answer(context.Request);
                }
                catch (Exception e)
                {
                    answer = Error(e.Message);
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        string Answer(HttpListenerRequest request)
        {
            if (request.Url.AbsolutePath != path)
            {
                return Error("no such page " + request.Url.AbsolutePath);
            }
            lock (records)
            {
                if (request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    var form = Form(body);
                    if (!form.TryGetValue("user", out string user) || !form.TryGetValue("data", out string data))
                    {
                        return Error("user and data are needed");
                    }
                    records[user] = (data, DateTime.UtcNow);
                    return "{\"result\":\"ok\"}";
                }
                if (request.HttpMethod == "GET")
                {
                    var list = new StringBuilder();
                    foreach (var record in new List<KeyValuePair<string, (string data, DateTime posted)>>(records))
                    {
                        if (DateTime.UtcNow - record.Value.posted > Keep)
                        {
                            records.Remove(record.Key);
                            continue;
                        }
                        list.Append(list.Length == 0 ? "[" : ",[").Append(Quote(record.Key)).Append(',').Append(Quote(record.Value.data)).Append(']');
                    }
                    return "{\"result\":\"ok\",\"data\":[" + list + "]}";
                }
            }
            return Error("method " + request.HttpMethod + " not served");
        }

        // application/x-www-form-urlencoded: name=value pairs joined by '&', '+' for a space, %XX escapes.
        static Dictionary<string, string> Form(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                form[Uri.UnescapeDataString(name.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return form;
        }

        static string Error(string message)
        {
            return "{\"result\":\"error\",\"message\":" + Quote(message) + "}";
        }

        static string Quote(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }
    }
}
