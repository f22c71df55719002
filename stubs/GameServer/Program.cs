// Stand-in for the game's server: the REST API and push channel that the client's Api and Push call, in memory, loopback only.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using MyGame.Server;
using MyGame.Shared;
using Newtonsoft.Json;

ServerApp.Create(args).Run();

namespace MyGame.Server
{
    public static class ServerApp
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://localhost:5000");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton<Game>();
            var app = builder.Build();
            var game = app.Services.GetRequiredService<Game>();
            app.Lifetime.ApplicationStopping.Register(game.Dispose);
            app.UseWebSockets();

            app.MapPost("/api/register", async ctx => await Write(ctx, game.Register(await Body<AuthRequest>(ctx))));
            app.MapPost("/api/login", async ctx => await Write(ctx, game.Login(await Body<AuthRequest>(ctx))));
            app.MapGet("/api/state", ctx => Reply(ctx, game, acc => game.State(acc, new StateResponse { Ok = true })));
            app.MapPost("/api/action", async ctx =>
            {
                var a = await Body<ActionRequest>(ctx);
                await Reply(ctx, game, acc => game.Act(acc, a));
            });
            app.MapGet("/api/world", ctx => Reply(ctx, game, acc => game.World(Int(ctx, "x0"), Int(ctx, "y0"), Int(ctx, "x1"), Int(ctx, "y1"))));
            app.MapGet("/api/alliance", ctx => Reply(ctx, game, acc => game.AllianceView(acc, null)));
            app.MapPost("/api/alliance/act", async ctx =>
            {
                var a = await Body<AllianceAction>(ctx);
                await Reply(ctx, game, acc => game.AllianceAct(acc, a));
            });
            app.MapGet("/api/chat/world", ctx => Reply(ctx, game, acc => game.WorldChat(acc, null)));
            app.MapPost("/api/chat/world", async ctx =>
            {
                var c = await Body<ChatRequest>(ctx);
                await Reply(ctx, game, acc => game.PostWorldChat(acc, c?.Text));
            });
            app.MapGet("/api/leaderboard", ctx => Reply(ctx, game, acc => game.Leaderboard(acc, (RankType)Int(ctx, "type"))));
            app.Map("/api/push", ctx => PushChannel(ctx, game));
            return app;
        }

        static int Int(HttpContext ctx, string name) => int.TryParse(ctx.Request.Query[name], out int v) ? v : 0;

        static async Task<T> Body<T>(HttpContext ctx) where T : new()
        {
            using var reader = new StreamReader(ctx.Request.Body);
            return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync()) ?? new T();
        }

        static Task Write(HttpContext ctx, object response)
        {
            ctx.Response.ContentType = "application/json";
            return ctx.Response.WriteAsync(JsonConvert.SerializeObject(response));
        }

        // 带令牌的请求：先结算到期的行军，再在同一把锁里答复
        static Task Reply(HttpContext ctx, Game game, Func<Account, object> answer)
        {
            string json;
            lock (game.Lock)
            {
                var acc = game.ByToken(Bearer(ctx));
                if (acc == null)
                {
                    ctx.Response.StatusCode = 401;
                    return Task.CompletedTask;
                }
                game.Resolve(Game.Now());
                json = JsonConvert.SerializeObject(answer(acc));
            }
            ctx.Response.ContentType = "application/json";
            return ctx.Response.WriteAsync(json);
        }

        static string Bearer(HttpContext ctx)
        {
            string h = ctx.Request.Headers.Authorization;
            return h != null && h.StartsWith("Bearer ") ? h.Substring(7) : null;
        }

        static async Task PushChannel(HttpContext ctx, Game game)
        {
            Account acc;
            lock (game.Lock) acc = game.ByToken(ctx.Request.Query["token"]);
            if (acc == null || !ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = acc == null ? 401 : 400;
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var outbox = Channel.CreateUnbounded<string>();
            lock (game.Lock) acc.Push.Add(outbox.Writer);
            var closed = socket.ReceiveAsync(new byte[256], ctx.RequestAborted);
            try
            {
                while (await Task.WhenAny(outbox.Reader.WaitToReadAsync().AsTask(), closed) != closed)
                    while (outbox.Reader.TryRead(out var message))
                        await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, ctx.RequestAborted);
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
            {
            }
            finally
            {
                lock (game.Lock) acc.Push.Remove(outbox.Writer);
            }
        }
    }
}
