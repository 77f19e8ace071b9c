// Stand-in for UnityEngine.Networking's UnityWebRequest (Unity is not available here): a real HTTP GET through
// System.Net.Http. The request starts at SendWebRequest; its operation finishes at the next frame, waiting there for the answer.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        /// <summary>
        /// Unity's enum also has DataProcessingError; this stub never reports that case.
        /// </summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        static readonly HttpClient client = new HttpClient();

        UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string url { get; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Each call here starts a new GET, whereas Unity throws when a request is sent a
            // second time.
            return new UnityWebRequestAsyncOperation(Send());
        }

        async Task Send()
        {
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
                {
                    responseCode = (long)response.StatusCode;
                    downloadHandler.text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    error = response.IsSuccessStatusCode ? null : "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task request;

        internal UnityWebRequestAsyncOperation(Task request) : base(null)
        {
            this.request = request;
        }

        internal override void Run() => request.Wait();
    }
}
