/*
 * Keeps one WebSocket open to the server's /api/push endpoint and raises OnMessage once for each
 * complete text message. Start drops any earlier connection, captures the calling thread's
 * SynchronizationContext and launches Listen without awaiting it. Listen joins frames until
 * EndOfMessage and posts each message to that context, or raises it on the receiving thread when
 * there was none. Stop cancels the token that Listen and every queued Raise share, so messages
 * already posted are dropped; a Close frame or any error ends the loop silently.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MyGame.Client
{
    /// <summary>服务器推送：WebSocket 连上 /api/push，每条文字消息都回到主线程触发 OnMessage。</summary>
    public class Push
    {
        public event Action<string> OnMessage;
        private ClientWebSocket _socket;
        private CancellationTokenSource _stop;
        private SynchronizationContext _main;

        public void Start(string baseUrl, string token)
        {
            Stop();
            _main = SynchronizationContext.Current;
            _stop = new CancellationTokenSource();
            _socket = new ClientWebSocket();
            var url = new Uri("ws" + baseUrl.Substring(4) + "/api/push?token=" + Uri.EscapeDataString(token));
            _ = Listen(_socket, url, _stop.Token);
        }

        public void Stop()
        {
            _stop?.Cancel();
            _socket?.Dispose();
            _socket = null;
            _stop = null;
        }

        private async Task Listen(ClientWebSocket socket, Uri url, CancellationToken stop)
        {
            var buffer = new byte[4096];
            var text = new StringBuilder();
            try
            {
                await socket.ConnectAsync(url, stop).ConfigureAwait(false);
                while (!stop.IsCancellationRequested)
                {
                    var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    if (!r.EndOfMessage) continue;
                    string message = text.ToString();
                    text.Clear();
                    if (_main != null) _main.Post(_ => Raise(message, stop), null);
                    else Raise(message, stop);
                }
            }
            catch (Exception)
            {
                // 断线或已停止：定时同步会补上
            }
        }

        private void Raise(string message, CancellationToken stop)
        {
            if (!stop.IsCancellationRequested) OnMessage?.Invoke(message);
        }
    }
}
