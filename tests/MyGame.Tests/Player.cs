/*
 * Runs the game server in-process and drives the client's frame loop by reading and acting on
 * on-screen text. Each frame is stepped until a check passes, labels are clicked, and fields are
 * typed into by their placeholder. The client's prefs go to a per-instance temp file, so Me can
 * read the stored token and look up the account on the server. Post and RegisterOther act as a
 * second player over plain HTTP.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MyGame.Client;
using MyGame.Shared;
using Newtonsoft.Json;
using MyGame.Server;
using UnityEngine;
using Xunit;

namespace MyGame.Tests
{
    // 服务器替身开在本机的空闲端口上，客户端在 Unity 替身里像玩家那样跑：看屏幕、点按钮、打字
    public sealed class Player : IDisposable
    {
        public readonly WebApplication Server;
        public readonly string Address;
        readonly string _prefs = Path.Combine(Path.GetTempPath(), "mygame-prefs-" + Guid.NewGuid().ToString("N") + ".json");

        public Player()
        {
            Server = ServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
            Server.StartAsync().Wait();
            Address = new Uri(Server.Urls.First()).Authority;
            // Set before Boot so the client writes its token to this instance's file.
            PlayerPrefs.FilePath = _prefs;
            Boot();
        }

        public Game Game => Server.Services.GetRequiredService<Game>();

        public void Boot() => FrameLoop.Boot(typeof(GameClient).Assembly);

        /// <summary>
        /// Runs a frame before each check and sleeps 15 ms between checks, returning false on
        /// timeout instead of throwing.
        /// </summary>
        public bool Until(Func<bool> done, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                FrameLoop.Frame();
                if (done()) return true;
                Thread.Sleep(15);
            }
            return false;
        }

        public bool Sees(string text, double seconds = 10) => Until(() => StandInScreen.Lines().Any(l => l.Contains(text)), seconds);

        public void See(string text) => Assert.True(Sees(text), "not on screen: " + text + "\n" + string.Join("\n", StandInScreen.Lines()));

        public void Click(string label)
        {
            Until(() => StandInScreen.Click(label));
            // One more frame lets the click's effects run before the next check.
            FrameLoop.Frame();
        }

        public void Type(string placeholder, string text) => Assert.True(StandInScreen.Type(placeholder, text));

        public void Auth(string button, string user, string password)
        {
            See(button);
            // The server address field is matched by its placeholder.
            Type("例如", Address);
            Type("用户名", user);
            Type("密码", password);
            Click(button);
        }

        public void Register(string user)
        {
            Auth("注册新账号", user, "pw");
            See("退出登录");
        }

        public Account Me()
        {
            // Reads the token the client stored after logging in, and holds Game.Lock during the
            // lookup.
            lock (Game.Lock) return Game.ByToken(PlayerPrefs.GetString("token"));
        }

        public string RegisterOther(string user) => JsonConvert.DeserializeObject<AuthResponse>(Post("/api/register", "{\"Username\":\"" + user + "\",\"Password\":\"pw\"}")).Token;

        // 另一个玩家直接调服务器的 REST 接口
        public string Post(string path, string json, string token = null)
        {
            using var http = new HttpClient();
            var req = new HttpRequestMessage(HttpMethod.Post, "http://" + Address + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            if (token != null) req.Headers.Add("Authorization", "Bearer " + token);
            // Blocks on the request and returns the body whatever the status code.
            return http.Send(req).Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // Quits the client loop before stopping the server, then removes the prefs file.
            FrameLoop.Quit();
            Server.StopAsync().Wait();
            File.Delete(_prefs);
        }
    }
}
