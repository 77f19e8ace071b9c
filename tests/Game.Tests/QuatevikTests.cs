/*
 * Exercises the Quatevik library from outside. Jobs are made pending through a tag and settled by
 * it, then chained, joined and rejected. HTTP requests are answered by a local listener on its own
 * thread. The small JSON encoder and decoder are checked by a round trip and against
 * System.Text.Json. The job asserts come straight after the Resolve or Reject call, so they rely
 * on the callbacks having run within that call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Quatevik.Async;
using Quatevik.HTTP;
using Quatevik.SmallJson;
using Xunit;

namespace Game.Tests
{
    public class QuatevikTests
    {
        [Fact]
        public void JobChainsSettleWithTheirValues()
        {
            // The tag holds a pending job that only its Resolve or Reject settles; the chain and
            // the join below are built before that happens.
            var tag = new JobTag<int>();
            int result = 0;
            // 21 is doubled by the first Then, so the second receives 42.
            tag.Job.Then(v => v * 2).Then(v => { result = v; });
            // The join of an already resolved job and the pending one gives its values in the
            // array's order, so 1 then 21.
            var all = Job.All(new[] { Job.Resolved(1), tag.Job });
            int[] values = null;
            // The rethrow turns any rejection into a test failure.
            all.Done(v => values = v, e => throw e);
            tag.Resolve(21);
            Assert.Equal(42, result);
            Assert.Equal(new[] { 1, 21 }, values);
        }

        [Fact]
        public void RejectedJobReachesCatchAndSkipsThen()
        {
            var tag = new JobTag();
            bool thenRan = false;
            Exception caught = null;
            // After a rejection the Then callback is skipped and the exception goes on to Catch.
            tag.Job.Then(() => { thenRan = true; }).Catch(e => caught = e);
            Exception allError = null;
            // The join fails with the very exception of its rejected member, as Assert.Same below
            // shows, and the already resolved member does not change that.
            Job.AllParams(Job.Resolved(), tag.Job).Done(() => { }, e => allError = e);
            tag.Reject(new InvalidOperationException("no"));
            Assert.False(thenRan);
            Assert.Equal("no", caught.Message);
            Assert.Same(caught, allError);
        }

        [Fact]
        public void HttpRequestResolvesItsResponse()
        {
            // Port 0 lets the system pick a free port, which is read back and released so that the
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var server = new Thread(() =>
            {
                // Exactly two requests are served, one for each request below, so the thread ends
                // and Join can return true.
                for (int i = 0; i < 2; i++)
                {
                    var ctx = listener.GetContext();
                    bool json = ctx.Request.Url.AbsolutePath == "/json";
                    ctx.Response.StatusCode = json ? 200 : 404;
                    ctx.Response.ContentType = json ? "application/json" : "text/plain";
                    // The q value arrives decoded from the query string and is echoed as it is, so
                    // "a b" coming back shows the space was encoded and decoded on the way.
                    var body = Encoding.UTF8.GetBytes(json ? "{\"q\":\"" + ctx.Request.QueryString["q"] + "\"}" : "missing");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            server.Start();

            var url = "http://127.0.0.1:" + port;
            JsonObject obj = null;
            RequestJob.RequestJson(RequestData.MakeGetRequest(url + "/json", new Dictionary<string, string> { { "q", "a b" } }))
                .Done(o => obj = o, e => throw e);
            Response missing = null;
            RequestJob.Request(RequestData.MakeGetRequest(url + "/none")).Done(r => missing = r, e => throw e);
            // The callbacks may run on another thread, so the test first waits for the server to
            // finish, then spins until both results are set, each wait up to ten seconds.
            Assert.True(server.Join(10000));
            SpinWait.SpinUntil(() => obj != null && missing != null, 10000);
            Assert.Equal("a b", obj.GetString("q"));
            // A 404 still resolves the job, as a response whose Success is false, not as a
            // rejection.
            Assert.False(missing.Success);
            Assert.Equal(404, missing.StatusCode);
            Assert.Equal("missing", Encoding.UTF8.GetString(missing.GetData()));
        }

        [Fact]
        public void SmallJsonEncodesAndDecodesBack()
        {
            // The values cover a comma, quotes, CR LF followed by a control character, and a null
            // string, and each must come back unchanged.
            var obj = new JsonObject();
            obj.Add("n", new JsonValue(5));
            obj.Add("s", new JsonValue("1,000"));
            obj.Add("q", new JsonValue("say \"hi\""));
            obj.Add("crlf", "line\r\nnext\u0001");
            obj.Add("none", (string)null);
            var arr = new JsonArray();
            arr.Add(new JsonValue(1.5));
            obj.Add("a", arr);
            var back = JsonBase.Decode<JsonObject>(JsonBase.Encode(obj, false), false);
            Assert.Equal(5, back.GetInt("n"));
            Assert.Equal("1,000", back.GetString("s"));
            Assert.Equal("say \"hi\"", back.GetString("q"));
            Assert.Equal(1.5, back.GetArray("a").GetDouble(0));
            Assert.Equal("line\r\nnext\u0001", back.GetString("crlf"));
            // The same object encoded with the flag set to true is read by System.Text.Json as a
            // second decoder, which sees the null string as a JSON null.
            using var doc = System.Text.Json.JsonDocument.Parse(JsonBase.Encode(obj, true));
            Assert.Equal("1,000", doc.RootElement.GetProperty("s").GetString());
            Assert.Equal(System.Text.Json.JsonValueKind.Null, doc.RootElement.GetProperty("none").ValueKind);
            // Escapes that other writers use: a unicode one and a carriage return.
            Assert.Equal("caf\u00e9\r", JsonBase.Decode<JsonObject>("{\"s\": \"caf\\u00e9\\r\"}", false).GetString("s"));
        }

        [Fact]
        public void MalformedJsonIsRefused()
        {
            // The name "a" is not followed by a colon, and the error message names it.
            var e = Assert.ThrowsAny<Exception>(() => JsonBase.Decode("{\"a\" 1}"));
            Assert.StartsWith("Expected colon after name literal a", e.Message);
        }
    }
}
