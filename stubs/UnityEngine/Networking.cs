// Stand-in for the Unity engine: UnityWebRequest doing real HTTP through HttpClient, completed raised on the main thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public event Action<AsyncOperation> completed;

        internal void Finish()
        {
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; } = new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Requests fail as ConnectionError after 30 seconds, while Unity's timeout defaults to 0,
        /// which means no limit.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        public string url;
        public string method;
        public DownloadHandler downloadHandler;
        public UploadHandler uploadHandler;
        public Result result { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            var main = SynchronizationContext.Current;
            Task.Run(Send).ContinueWith(_ =>
            {
                if (main != null) main.Post(__ => op.Finish(), null);
                else op.Finish();
            });
            return op;
        }

        async Task Send()
        {
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var h in _headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) { if (msg.Content != null) msg.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value); }
                    else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var res = await Http.SendAsync(msg);
                responseCode = (long)res.StatusCode;
                if (downloadHandler != null) downloadHandler.data = await res.Content.ReadAsByteArrayAsync();
                result = res.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception)
            {
                responseCode = 0;
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Does nothing here, while Unity frees the request's native data and disposes its upload
        /// and download handlers.
        /// </summary>
        public void Dispose() { }
    }
}
