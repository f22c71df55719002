using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MyGame.Shared;
using UnityEngine;
using Xunit;

namespace MyGame.Tests
{
    /// <summary>
    /// The tests share static state: StandInScreen's lines, PlayerPrefs and the FrameLoop. In
    /// parallel, one player's screen would mix with another's, so this collection runs them one at
    /// a time.
    /// </summary>
    [CollectionDefinition("client", DisableParallelization = true)]
    public class ClientCollection { }

    [Collection("client")]
    public class ClientTests
    {
        [Fact]
        public void RegisterOpensTheGameWithTheResources_TakenNameShowsTheServerError()
        {
            using var p = new Player();
            p.Register("alice");
            // A new account shows 5 survivors and a level-1 furnace, with the level wrapped in
            // bold rich-text tags.
            p.See("幸存者 5");
            p.See("火炉 <b>1</b>");
            // alice is already registered, so registering the same name again must bring back the
            // server's taken-name error; the empty name then checks the empty-field message.
            p.Click("退出登录");
            p.Auth("注册新账号", "alice", "pw");
            p.See("用户名已被占用");
            p.Auth("注册新账号", "", "pw");
            p.See("用户名和密码不能为空");
        }

        [Fact]
        public void LoginWithTheRightPasswordOpensTheGame_WrongOneShowsTheError()
        {
            // A throwaway web server on a free port answers every request with a 200 HTML page.
            // Its host:port is typed into the input whose label contains 例如, so the login reaches
            // something that is not the game server and must show an error carrying that status.
            using var page = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            page.Run(ctx => ctx.Response.WriteAsync("<html>路由器登录</html>"));
            page.StartAsync().Wait();
            using var p = new Player();
            p.Register("bob");
            p.Click("退出登录");
            p.Auth("登录", "bob", "nope");
            p.See("用户名或密码错误");
            p.Type("例如", new System.Uri(page.Urls.First()).Authority);
            p.Click("登录");
            p.See("出错了 (200)");
            p.Auth("登录", "bob", "pw");
            p.See("退出登录");
        }

        [Fact]
        public void SavedTokenStartsStraightInTheGame_LogoutReturnsToLogin()
        {
            using var p = new Player();
            p.Register("carol");
            // Quitting the frame loop and booting again restarts the client with the same
            // PlayerPrefs, so the saved token alone must bring it into the game without the
            // register form.
            FrameLoop.Quit();
            p.Boot();
            p.See("退出登录");
            Assert.DoesNotContain(StandInScreen.Lines(), l => l.Contains("注册新账号"));
            p.Click("退出登录");
            p.See("注册新账号");
            // Logout must clear the stored token, or the next boot would skip login again.
            Assert.Equal("", PlayerPrefs.GetString("token"));
        }

        [Fact]
        public void FurnaceButtonPutsTheFireOutOnTheServer()
        {
            using var p = new Player();
            p.Register("dave");
            p.Click("熄灭火炉");
            p.See("点燃火炉");
            p.See("寒冷：产量减半");
            // Me() reads the server's copy of the state, which shows the click reached the server
            // and not only the screen.
            Assert.False(p.Me().State.FurnaceOn);
        }

        [Fact]
        public void MapTabListsTheWorldAroundTheCity()
        {
            using var p = new Player();
            p.Register("erin");
            p.Click("地图");
            var s = p.Me().State;
            p.See("[button] 我");
            p.See("我的城 (" + s.CityX + "," + s.CityY + ")");
            p.Click("▶");
            // ▶ moves the view centre 5 cells east, clamped at 59: a city at x=57 gives a centre
            // of 59, not 62.
            p.See("视野中心 (" + System.Math.Min(59, s.CityX + 5) + "," + s.CityY + ")");
        }

        [Fact]
        public void AttackOnAMonsterShowsTheMarch()
        {
            using var p = new Player();
            string token = p.RegisterOther("frank");
            // The server state is edited under the game's lock before frank logs in: 50 T1
            // infantry, and the highest monster level, so the level check cannot refuse whichever
            // monster the map shows.
            lock (p.Game.Lock)
            {
                p.Game.ByToken(token).State.Troops[0] = 50;
                p.Game.ByToken(token).State.HighestMonster = WorldConfig.MaxMonsterLevel;
            }
            p.Auth("登录", "frank", "pw");
            p.Click("地图");
            // Pans the map until a monster button is in view, giving up after six moves.
            foreach (var arrow in new[] { "▶", "▼", "◀", "◀", "▲", "▲" })
            {
                if (p.Sees("[button] Lv.", 2)) break;
                p.Click(arrow);
            }
            p.Click("Lv.");
            p.Click("去攻打");
            p.See("前往攻打");
            // All 50 troops left with the march, so none remain at home.
            Assert.Equal(0, p.Me().State.Troops[0]);
        }

        [Fact]
        public void CreatedAllianceShowsInTheAllianceTab()
        {
            using var p = new Player();
            p.Register("gina");
            p.Click("联盟");
            p.See("创建联盟");
            p.Type("联盟名", "雪原");
            p.Type("简称", "ICE");
            p.Click("创建");
            p.See("[ICE] 雪原");
            p.See("[盟主]</color> gina");
        }

        [Fact]
        public void WorldChatSendsAndPushBringsOthersLines_TooFastIsRefused()
        {
            using var p = new Player();
            p.Register("hana");
            p.Click("社交");
            p.See("还没有人说话");
            p.Type("对所有人", "大家好");
            p.Click("发送");
            p.See("大家好");
            // Waits until the chat input has been emptied, with the line ending in its placeholder
            // and an empty value. The second message then comes too soon after the first and is
            // refused.
            Assert.True(p.Until(() => StandInScreen.Lines().Any(l => l.EndsWith("[input 对所有人说点什么…] "))));
            p.Type("对所有人", "再说一句");
            p.Click("发送");
            p.See("说得太快了");

            // A second player posts straight to the chat endpoint with its own token; the line
            // must reach hana's screen with no click on her side.
            p.Post("/api/chat/world", "{\"Text\":\"冷死了\"}", p.RegisterOther("ivan"));
            Assert.True(p.Sees("冷死了", 5));
        }

        [Fact]
        public void SocialTabShowsMyRank()
        {
            using var p = new Player();
            p.Register("jack");
            p.Click("社交");
            // jack is the only player counted, so he ranks first of one.
            p.See("我的排名：第 1 名 / 1 人");
            p.Click("火炉等级");
            p.See("火炉等级 1");
        }
    }
}
