/*
 * Runs the whole game client as one MonoBehaviour that creates itself after scene load, builds
 * camera, canvas and every screen in code, and talks to the server through _api and _push. After
 * login, or with a token saved earlier, the server's player state is kept in _state, advanced
 * locally once per second by GameLogic.Tick, and replaced whenever a player action or the periodic
 * resync returns a new one. Each tab has a Build method that lays out widgets when the tab is
 * shown and a Refresh method that Update calls on each new second. Most Refresh methods build a
 * string key from the data they show and rebuild their panel only when it differs from _sideKey.
 * Handlers force an early redraw by setting _lastShownTick to 0 or _sideKey to null. Alliance,
 * world map, leaderboard and world chat data are fetched on their own timers, each behind its own
 * in-flight flag, while _busy keeps to one login or action request at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using MyGame.Shared;

namespace MyGame.Client
{
    /// <summary>
    /// 客户端入口。整个游戏写在这一个脚本里，不需要任何场景或预制体配置。
    /// 相机、画布、事件系统在运行时自己创建；所有 UI 都是用代码搭的。
    /// </summary>
    public class GameClient : MonoBehaviour
    {
        // 运行时挂一个游戏物体，不用改任何场景
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // The guard stops a second GameClient from being created when one already exists in
            // the loaded scene, so the screens and server connections are set up once; otherwise a
            // new object is made and Unity then runs Start on it.
            if (FindAnyObjectByType<GameClient>() != null) return;
            new GameObject("GameClient").AddComponent<GameClient>();
        }

        /// <summary>
        /// Shared palette: Bg is the camera clear colour, PanelColor is passed to every UI.Panel
        /// call, and Gray is used for tab buttons, secondary buttons and actions whose check
        /// returned a reason.
        /// </summary>
        private static readonly Color Bg = new Color(0.08f, 0.12f, 0.18f);
        private static readonly Color PanelColor = new Color(0.13f, 0.19f, 0.27f);
        private static readonly Color Gray = new Color(0.35f, 0.35f, 0.38f);
        /// <summary>
        /// EmptyTile and OutsideTile tint map cells only when the snow or ice sprite is missing;
        /// ClaimColor marks task buttons whose reward can be claimed.
        /// </summary>
        private static readonly Color EmptyTile = new Color(0.12f, 0.17f, 0.23f);
        private static readonly Color OutsideTile = new Color(0.05f, 0.07f, 0.1f);
        private static readonly Color ClaimColor = new Color(0.3f, 0.6f, 0.35f);

        /// <summary>
        /// The *Seconds values are intervals added to Time.time to schedule the next state resync
        /// or refetch; the Shown* values cap how many entries a panel lists.
        /// </summary>
        private const float ResyncSeconds = 30f;
        private const float AllianceRefreshSeconds = 15f;
        private const int ShownChat = 14;
        private const int ShownMembers = 12;
        private const int ShownHelps = 2;
        private const int ShownRallies = 3;
        private const int ShownReports = 3;
        private const int BattleLogLines = 16;
        /// <summary>
        /// MapCols by MapRows is the visible window of world tiles centred on (_camX, _camY); with
        /// 13 and 9 the camera tile sits at column 6, row 4. PanStep is the distance of one arrow
        /// press, and FetchMargin is the extra border of tiles requested around the view, so short
        /// pans need no new fetch.
        /// </summary>
        private const int MapCols = 13;
        private const int MapRows = 9;
        private const int PanStep = 5;
        private const int FetchMargin = 6;
        private const float WorldRefreshSeconds = 5f;
        private const float RankRefreshSeconds = 30f;
        private const float WorldChatRefreshSeconds = 15f;
        private const int ShownRanks = 14;
        private const int ShownWorldChat = 14;
        private const int ShownUpcoming = 3;

        /// <summary>
        /// _api carries BaseUrl and Token for every request; _push delivers short string
        /// notifications that OnPush handles.
        /// </summary>
        private readonly Api _api = new Api();
        private readonly Push _push = new Push();
        /// <summary>
        /// _state is null before login and after Logout; Update and OnPush do nothing while it is
        /// null.
        /// </summary>
        private PlayerState _state;
        /// <summary>
        /// Now() adds this offset so countdowns against server timestamps stay right when the local
        /// clock is off; server time 5000 with local time 4990 gives an offset of 10.
        /// </summary>
        private long _timeOffset;  // 服务器时间 - 本机时间
        /// <summary>
        /// While _busy is set, login, player actions and alliance actions are refused and Update
        /// postpones the periodic resync.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// _lastShownTick is the Now() second last drawn; Update redraws when the current second
        /// differs, so setting it to 0 forces a redraw on the next frame.
        /// </summary>
        private long _lastShownTick;
        private float _nextResync;

        // 界面
        private RectTransform _root;
        /// <summary>
        /// ShowTab and RefreshAlliance call UI.Clear on this before building new tab content into
        /// it.
        /// </summary>
        private RectTransform _view;        // 当前标签页内容区
        private Tab _tab = Tab.Camp;
        private Text _statusText;
        private Text _msgText;
        private Text _furnaceBtnText;
        private Text _taskTabText;          // 任务按钮文字（有可领取时显示红点）
        /// <summary>
        /// Four entries, in food, wood, coal, iron order, matching the loop in ShowGame and the
        /// assignments in RefreshTop.
        /// </summary>
        private Text[] _resTexts;

        // 营地棋盘
        private Image[,] _cellImg;      // 格子底色（积雪图）
        private Image[,] _cellIcon;     // 建筑图标
        private Image[,] _cellFire;     // 燃烧的火焰叠加层
        private Text[,] _cellText;      // 建筑名和等级
        /// <summary>
        /// A _selX of -1 means no camp cell is selected, and RefreshSide then shows the help text
        /// instead of build or upgrade controls.
        /// </summary>
        private int _selX = -1;
        private int _selY = -1;
        private RectTransform _side;
        /// <summary>
        /// Cache key shared by the current tab's rebuildable panel: a refresh builds a string from
        /// the data it shows and rebuilds only when the string differs from this one. Setting it to
        /// null forces the next refresh to rebuild.
        /// </summary>
        private string _sideKey;

        // 联盟
        private AllianceResponse _allianceData;
        private float _nextAllianceFetch;
        private bool _fetchingAlliance;
        private int _allianceMode = -1;     // -1 未搭建，0 没有联盟，1 已加入
        private RectTransform _allianceListBox;
        private RectTransform _memberBox;
        private RectTransform _helpBox;
        private RectTransform _rallyBox;
        private Text _allianceHeader;
        private Text _chatText;
        private InputField _chatInput;
        /// <summary>
        /// One troop count field per troop type, read by RallyTroops when joining a rally.
        /// </summary>
        private InputField[] _rallyInput;
        /// <summary>
        /// Pairs each drawn rally label with its Rally so RefreshRallyLabels can rewrite countdowns
        /// every second without rebuilding the rows.
        /// </summary>
        private readonly List<KeyValuePair<Text, Rally>> _rallyLabels = new List<KeyValuePair<Text, Rally>>();

        // 军队
        private Text[] _troopInfo;
        private Text[] _trainStatus;
        private Text[] _tierBtnText;
        private InputField[] _trainInput;
        private Text _marchStatus;
        private Text _reportText;
        private Text _woundedText;
        private Text _healBtnText;
        /// <summary>
        /// Selected tier per troop type, starting at 1; the train and promote buttons read it when
        /// clicked, and RefreshArmy lowers it when the camp allows less.
        /// </summary>
        private readonly int[] _tierSel = { 1, 1, 1 };

        // 探险
        private RectTransform _exploreLeft;
        private RectTransform _exploreLog;
        /// <summary>
        /// The latest battle returned by any action, kept so the Explore tab can show its log.
        /// </summary>
        private BattleReport _lastBattle;

        // 英雄
        private RectTransform _heroList;
        private RectTransform _heroDetail;
        /// <summary>
        /// Hero id shown in the detail panel of the Heroes tab; it starts at 1.
        /// </summary>
        private int _selHero = 1;

        // 地图
        private WorldResponse _world;
        private float _nextWorldFetch;
        private bool _fetchingWorld;
        /// <summary>
        /// Objects from the last world fetch indexed by TileKey(x, y), so drawing each map cell is
        /// a dictionary lookup.
        /// </summary>
        private readonly Dictionary<long, WorldObject> _worldAt = new Dictionary<long, WorldObject>();
        /// <summary>
        /// A _camX of -1 means the map has not been opened yet; BuildMapView then centres on the
        /// player's city.
        /// </summary>
        private int _camX = -1;
        private int _camY = -1;
        /// <summary>
        /// Bounds of the last successful world fetch. Starting with _fx0 = 1 and _fx1 = 0 gives an
        /// empty box, so ViewFetched stays false until the first fetch succeeds.
        /// </summary>
        private int _fx0 = 1;
        private int _fy0 = 1;
        private int _fx1;
        private int _fy1;
        /// <summary>
        /// Selected tile in world coordinates, not grid indices; SelectMapCell converts a clicked
        /// cell into world space.
        /// </summary>
        private int _selMapX = -1;
        private int _selMapY = -1;
        private Image[,] _mapImg;
        private Image[,] _mapIcon;
        private Text[,] _mapText;
        private RectTransform _mapSide;
        private Text _mapCoord;
        private Text _mapInfo;
        /// <summary>
        /// Null when the selected tile is not sendable; SendTroops then starts from zero counts.
        /// </summary>
        private InputField[] _sendInput;

        // 社交
        private RankType _rankType;
        private LeaderboardResponse _ranking;
        private WorldChatResponse _worldChat;
        private float _nextRankFetch;
        private float _nextWorldChatFetch;
        private bool _fetchingRank;
        private bool _fetchingWorldChat;
        private bool _sendingWorldChat;
        private RectTransform _rankBox;
        private Text _myRankText;
        private Text _worldChatText;
        private InputField _worldChatInput;
        private Image[] _rankTabs;
        /// <summary>
        /// The leaderboard list keeps its own cache key, separate from _sideKey.
        /// </summary>
        private string _rankKey;

        // 任务
        private RectTransform _mainBox;
        private RectTransform _dailyBox;
        private Text _resetText;

        // 科技
        private RectTransform _techList;
        private RectTransform _techDetail;
        private Text _researchStatus;
        private TechType _selTech;

        /// <summary>
        /// Builds the camera, canvas and event system in code, subscribes to push messages, then
        /// shows the login form or resumes with the token saved from an earlier session.
        /// </summary>
        private void Start()
        {
            // 相机和画布：标稿 1280×720，宽高各按一半比例缩放
            var camHost = new GameObject("Camera");
            var cam = camHost.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Bg;
            cam.orthographic = true;

            var canvasHost = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasHost.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasHost.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.matchWidthOrHeight = 0.5f;
            // _root is the parent that ShowLogin and ShowGame build into.
            _root = (RectTransform)canvasHost.transform;

            // An EventSystem is added only when the scene has none; without one, buttons and input
            // fields get no clicks.
            if (FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem),
                    typeof(UnityEngine.EventSystems.StandaloneInputModule));
            }

            // Subscribed once here; the push channel is only started after a successful state
            // load, and OnPush ignores messages until _state exists.
            _push.OnMessage += OnPush;
            // A saved server address replaces the default; an empty saved token sends the player
            // to the login form.
            _api.BaseUrl = PlayerPrefs.GetString("server", _api.BaseUrl);
            _api.Token = PlayerPrefs.GetString("token", "");
            if (string.IsNullOrEmpty(_api.Token)) ShowLogin("");
            else Resume();
        }

        private void OnDestroy()
        {
            // Stops the push channel when this object is destroyed, the same call Logout makes.
            _push.Stop();
        }

        /// <summary>
        /// Push messages only name what changed: "state" triggers a full resync, "alliance" a
        /// refetch of alliance data, and "world" a refetch of world chat, but only while the Social
        /// tab is open. Other messages are ignored.
        /// </summary>
        private void OnPush(string message)
        {
            if (_state == null) return;
            if (message == "state") { Resync(); return; }
            if (message == "alliance") { FetchAlliance(); return; }
            if (message == "world") { if (_tab == Tab.Social) FetchWorldChat(); return; }
        }

        /// <summary>
        /// Server-aligned Unix seconds: local UTC seconds plus _timeOffset. Countdowns and the
        /// GameLogic.Tick call use this value.
        /// </summary>
        private long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _timeOffset;

        /// <summary>
        /// Shows a connecting message, loads the state with the stored token, and on success
        /// switches to the game screen and opens the push channel. On failure it returns to the
        /// login form, with a message only for network errors; a rejected token just shows the
        /// empty form.
        /// </summary>
        private async void Resume()
        {
            ShowLogin("正在连接…");
            var r = await _api.GetState();
            // The push channel is opened with the same base URL and token as the REST calls.
            if (r.Data != null && r.Data.Ok) { SetState(r.Data); ShowGame(); _push.Start(_api.BaseUrl, _api.Token); }
            else ShowLogin(r.NetworkError ? "连不上服务器" : "");
        }

        /// <summary>
        /// Once per second, or as soon as _lastShownTick is reset, the local state is ticked to the
        /// current second, the top bar redrawn and only the active tab's Refresh called. Nothing
        /// runs until both a state and the game screen exist.
        /// </summary>
        private void Update()
        {
            if (_state == null || _statusText == null) return;
            var now = Now();
            if (now != _lastShownTick)
            {
                GameLogic.Tick(_state, now);
                _lastShownTick = now;
                RefreshTop();
                if (_tab == Tab.Camp) RefreshCamp();
                else if (_tab == Tab.Heroes) RefreshHeroes();
                else if (_tab == Tab.Army) RefreshArmy();
                else if (_tab == Tab.Map) RefreshMap();
                else if (_tab == Tab.Alliance) RefreshAlliance();
                else if (_tab == Tab.Tasks) RefreshTasks();
                else if (_tab == Tab.Tech) RefreshTech();
                else if (_tab == Tab.Social) RefreshSocial();
                else RefreshExplore();
            }
            // The periodic resync fires on the first frame where its deadline has passed and no
            // action is in flight.
            if (Time.time >= _nextResync && !_busy) Resync();
        }

        /// <summary>
        /// Fetches the full state. The next deadline is moved forward before awaiting; otherwise
        /// Update, running every frame, would start another request on each frame until the reply
        /// came. An unauthorized reply logs out; other failures keep the current state until the
        /// next timer.
        /// </summary>
        private async void Resync()
        {
            _nextResync = Time.time + ResyncSeconds;
            var r = await _api.GetState();
            if (r.Unauthorized) { Logout(); return; }
            if (r.Data != null && r.Data.Ok) SetState(r.Data);
        }

        /// <summary>
        /// Installs a server state. The clock offset is recomputed from ServerTime on every reply,
        /// the resync timer restarts, and _sideKey is cleared so the visible panel rebuilds from
        /// the new data.
        /// </summary>
        private void SetState(StateResponse r)
        {
            _state = r.State;
            _timeOffset = r.ServerTime - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _nextResync = Time.time + ResyncSeconds;
            _sideKey = null;
        }

        // ====== 登录界面 ======

        private void ShowLogin(string message)
        {
            // Rebuilds the canvas as the login form. Nulling _statusText stops Update from
            // touching game widgets that no longer exist. Both buttons read the fields when
            // clicked and pass msg so Auth can report back into this form.
            UI.Clear(_root);
            _statusText = null;
            Snow.Create(_root);
            var panel = UI.Place(UI.Panel("Login", _root, PanelColor).rectTransform, 0.33f, 0.06f, 0.67f, 0.96f);
            UI.VList(panel, 12f, 24);
            UI.Height(UI.Icon(panel, Art.City), 80f);
            UI.Height(UI.Label(panel, "冰原求生", 44, alignment: TextAnchor.MiddleCenter), 56f);
            UI.Height(UI.Label(panel, "<size=18>服务器地址</size>", 18), 22f);
            var server = UI.Height(UI.Input(panel, "例如 192.168.1.5"), 50f);
            server.text = _api.BaseUrl;
            var user = UI.Height(UI.Input(panel, "用户名"), 50f);
            var pass = UI.Height(UI.Input(panel, "密码", password: true), 50f);
            // The invite code is sent only by the register button; the login button passes an
            // empty string.
            var invite = UI.Height(UI.Input(panel, "邀请码（只有注册时需要）"), 44f);
            var msg = UI.Height(UI.Label(panel, message, 20, alignment: TextAnchor.MiddleCenter), 32f);
            msg.color = new Color(1f, 0.6f, 0.5f);
            UI.Height(UI.Button(panel, "登录", () =>
                Auth(false, server.text, user.text, pass.text, "", msg)), 52f);
            UI.Height(UI.Button(panel, "注册新账号", () =>
                Auth(true, server.text, user.text, pass.text, invite.text, msg), Gray), 52f);
        }

        private static string NormalizeServer(string s)
        {
            s = (s ?? "").Trim().TrimEnd('/');
            if (s.Length == 0) return Api.DefaultUrl;
            if (s.Contains("://")) return s;
            if (s.IndexOf(':') < 0) s += ":5000";
            return "http://" + s;
        }

        /// <summary>
        /// Logs in or registers behind _busy, so repeated clicks send one request. The normalised
        /// server is saved before the request, even if it then fails. On success the token is saved
        /// in PlayerPrefs and Resume loads the state through the normal path.
        /// </summary>
        private async void Auth(bool register, string server, string user, string pass,
            string invite, Text msg)
        {
            if (_busy) return;
            _busy = true;
            _api.BaseUrl = NormalizeServer(server);
            PlayerPrefs.SetString("server", _api.BaseUrl);
            msg.text = "请稍候…";
            var r = register ? await _api.Register(user, pass, invite) : await _api.Login(user, pass);
            // _busy is cleared before the reply is examined so every return path below releases
            // it.
            _busy = false;
            // A null body is reported either as a connection failure or with the HTTP status code.
            if (r.Data == null) { msg.text = r.NetworkError ? "连不上服务器" : "出错了 (" + r.Status + ")"; return; }
            if (!r.Data.Ok) { msg.text = r.Data.Error; return; }
            _api.Token = r.Data.Token;
            PlayerPrefs.SetString("token", _api.Token);
            PlayerPrefs.Save();
            Resume();
        }

        /// <summary>
        /// Drops the token and cached data, stops push and deletes the saved token so the next
        /// start shows the login form. The saved server address is kept.
        /// </summary>
        private void Logout()
        {
            _api.Token = "";
            _state = null;
            _allianceData = null;
            _world = null;
            _push.Stop();
            PlayerPrefs.DeleteKey("token");
            ShowLogin("");
        }

        // ====== 游戏界面 ======

        private void ShowGame()
        {
            // Builds the game frame once per login: resource bar, status line and furnace button
            // on top, a full-size view for tab content, and the bottom row with tab buttons,
            // message label and logout. It opens on the Camp tab.
            UI.Clear(_root);
            Snow.Create(_root);
            var top = UI.Place(UI.Panel("Top", _root, PanelColor).rectTransform, 0f, 0.87f, 1f, 1f);
            _resTexts = new Text[4];
            for (int i = 0; i < 4; i++)
            {
                // Resource slots sit 0.195 of the width apart: slot 3 starts at 0.595 and its
                // label ends at 0.785, just left of the furnace button at 0.8.
                float x = 0.01f + i * 0.195f;
                UI.Place(UI.Icon(top, Art.Resource(i), Art.ResourceColor(i)).rectTransform, x, 0.52f, x + 0.03f, 0.96f);
                _resTexts[i] = UI.Label(top, "", 24);
                UI.Place(_resTexts[i].rectTransform, x + 0.035f, 0.5f, x + 0.19f, 1f);
            }
            _statusText = UI.Label(top, "", 22);
            UI.Place(_statusText.rectTransform, 0f, 0f, 0.8f, 0.5f);
            _statusText.rectTransform.offsetMin = new Vector2(16, 0);
            var furnaceBtn = UI.Button(top, "", OnToggleFurnace, size: 24);
            UI.Place(furnaceBtn.GetComponent<RectTransform>(), 0.8f, 0.1f, 0.98f, 0.9f);
            _furnaceBtnText = furnaceBtn.GetComponentInChildren<Text>();

            // The view spans the whole canvas; tab panels are placed between 0.08 and 0.86 of the
            // height, leaving the top bar (from 0.87) and the tab row (up to 0.07) uncovered.
            _view = UI.Place(UI.Rect("View", _root), 0f, 0f, 1f, 1f);

            var tabs = UI.Place(UI.Rect("Bottom", _root), 0f, 0f, 1f, 0.07f);
            TabButton(tabs, "营地", "structure_house", Tab.Camp, 0);
            TabButton(tabs, "英雄", "crown_a", Tab.Heroes, 1);
            TabButton(tabs, "探险", "flag_triangle", Tab.Explore, 2);
            TabButton(tabs, "军队", "sword", Tab.Army, 3);
            TabButton(tabs, "地图", "hexagon_tile", Tab.Map, 4);
            TabButton(tabs, "联盟", "shield", Tab.Alliance, 5);
            // Only the task tab's label is kept, because RefreshTop adds a red dot to it when a
            // task can be claimed.
            _taskTabText = TabButton(tabs, "任务", "notepad", Tab.Tasks, 6);
            TabButton(tabs, "科技", "flask_full", Tab.Tech, 7);
            TabButton(tabs, "社交", "pawns", Tab.Social, 8);
            // Shared message label right of the tabs; actions write the server's info or error
            // text here and ShowTab clears it.
            _msgText = UI.Label(tabs, "", 22);
            UI.Place(_msgText.rectTransform, 0.53f, 0f, 0.86f, 1f);
            _msgText.color = new Color(1f, 0.8f, 0.4f);
            UI.Place(UI.Button(tabs, "退出登录", Logout, Gray, size: 20).GetComponent<RectTransform>(), 0.87f, 0.1f, 0.98f, 0.9f);
            ShowTab(Tab.Camp);
        }

        /// <summary>
        /// Places button number index at steps of 0.055 of the width; index 8 spans 0.455 to 0.507,
        /// clear of the message label at 0.53. Returns the button's label so the caller can change
        /// its text later.
        /// </summary>
        private Text TabButton(RectTransform parent, string label, string icon, Tab tab, int index)
        {
            float x = 0.015f + index * 0.055f;
            var button = UI.Button(parent, label, () => ShowTab(tab), Gray, size: 17);
            UI.Place(button.GetComponent<RectTransform>(), x, 0.06f, x + 0.052f, 0.94f);
            UI.ButtonIcon(button, Art.Icon(icon));
            // Overflow lets the label run past the narrow button instead of wrapping.
            button.GetComponentInChildren<Text>().horizontalOverflow = HorizontalWrapMode.Overflow;
            return button.GetComponentInChildren<Text>();
        }

        /// <summary>
        /// Switches tabs by calling UI.Clear on the view and running the tab's Build method.
        /// _cellImg is nulled because it belongs to the camp grid; resetting _sideKey and
        /// _lastShownTick makes the next Update call the new tab's Refresh at once.
        /// </summary>
        private void ShowTab(Tab tab)
        {
            _tab = tab;
            UI.Clear(_view);
            _cellImg = null;
            _msgText.text = "";
            if (tab == Tab.Camp) BuildCampView();
            else if (tab == Tab.Heroes) BuildHeroesView();
            else if (tab == Tab.Army) BuildArmyView();
            else if (tab == Tab.Map) BuildMapView();
            else if (tab == Tab.Alliance) BuildAllianceView();
            else if (tab == Tab.Tasks) BuildTasksView();
            else if (tab == Tab.Tech) BuildTechView();
            else if (tab == Tab.Social) BuildSocialView();
            else BuildExploreView();
            _sideKey = null;
            _lastShownTick = 0;
        }

        /// <summary>
        /// Redraws the top bar from the locally ticked state: amounts with hourly net rates,
        /// survivors, warmth and hunger warnings, build queue countdown, furnace button text and
        /// the task tab marker.
        /// </summary>
        private void RefreshTop()
        {
            var s = _state;
            var net = GameLogic.NetPerHour(s);
            _resTexts[0].text = Res(s.Food, net.Food);
            _resTexts[1].text = Res(s.Wood, net.Wood);
            _resTexts[2].text = Res(s.Coal, net.Coal);
            _resTexts[3].text = Res(s.Iron, net.Iron);
            bool warm = GameLogic.IsWarm(s);
            string msg = "幸存者 " + GameLogic.Survivors(s) + "    "
                + (warm ? "<color=#ffb060>温暖</color>" : "<color=#80c8ff>寒冷：产量减半</color>");
            if (!GameLogic.IsFed(s)) msg += "    <color=#ff7070>饥饿：产量减半</color>";
            // A nonzero QueueBuildingId means a build is running; the target level shown is the
            // building's current level plus one.
            if (s.QueueBuildingId != 0)
            {
                var b = GameLogic.Find(s, s.QueueBuildingId);
                msg += "    建造中：" + GameConfig.Name(b.Type) + " → Lv." + (b.Level + 1) + " "
                    + Clock(s.QueueFinishAt - Now());
            }
            else msg += "    建造队列空闲";
            _statusText.text = msg;
            _furnaceBtnText.text = s.FurnaceOn ? "熄灭火炉" : "点燃火炉";
            // The red dot appears when TaskLogic.AnyClaimable reports something to claim at the
            // server-aligned time.
            _taskTabText.text = TaskLogic.AnyClaimable(s, Now()) ? "任务<color=#ff5050>●</color>" : "任务";
        }

        // ====== 营地标签 ======

        private void BuildCampView()
        {
            // Lays out one button per camp cell in a GridWidth by GridHeight grid on the left,
            // plus the side panel. The image, icon, fire and text arrays are indexed [x, y] so
            // RefreshCamp can restyle cells without recreating them.
            var grid = UI.Place(UI.Rect("Grid", _view), 0.02f, 0.08f, 0.6f, 0.86f);
            const int cols = GameConfig.GridWidth, rows = GameConfig.GridHeight;
            _cellImg = new Image[cols, rows];
            _cellIcon = new Image[cols, rows];
            _cellFire = new Image[cols, rows];
            _cellText = new Text[cols, rows];
            for (int x = 0; x < cols; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    // Copies are needed because lambdas capture variables: each for loop has one x
                    // and one y that end at cols and rows, so without copies every button would
                    // select that out-of-range cell.
                    int cx = x, cy = y;
                    var cell = UI.Button(grid, "", () => Select(cx, cy), Color.white, size: 16);
                    // Row y = 0 is at the top: if rows were 5, cell y = 0 would span 0.8 to 1.0 of
                    // the height and y = 4 would span 0.0 to 0.2.
                    UI.Place(cell.GetComponent<RectTransform>(), (float)x / cols, 1f - (float)(y + 1) / rows,
                        (float)(x + 1) / cols, 1f - (float)y / rows, 3f);
                    // 每格铺一张积雪图，相邻格交替
                    var cellImage = cell.GetComponent<Image>();
                    if (Art.Snow != null) { cellImage.sprite = ((x + y) % 2 == 0 ? Art.Snow : Art.SnowAlt); cellImage.type = Image.Type.Simple; }
                    _cellImg[x, y] = cellImage;
                    _cellIcon[x, y] = UI.Icon(cell.transform, null);
                    UI.Place(_cellIcon[x, y].rectTransform, 0.1f, 0.28f, 0.9f, 0.98f);
                    // The fire overlay sits in the cell's top-right corner; RefreshCamp enables it
                    // only for a lit furnace.
                    _cellFire[x, y] = UI.Icon(cell.transform, Art.Icon("fire"), new Color(1f, 0.55f, 0.15f));
                    UI.Place(_cellFire[x, y].rectTransform, 0.68f, 0.62f, 0.98f, 0.98f);
                    _cellText[x, y] = cell.GetComponentInChildren<Text>();
                    UI.Place(_cellText[x, y].rectTransform, 0f, 0f, 1f, 0.34f);
                    _cellText[x, y].color = new Color(0.12f, 0.18f, 0.3f);
                }
            }
            _side = UI.Place(UI.Panel("Side", _view, PanelColor).rectTransform, 0.62f, 0.08f, 0.98f, 0.86f);
            UI.VList(_side, 10f, 16);
        }

        /// <summary>
        /// Restyles every cell from the state each second: highlight for the selected cell,
        /// building sprite and label, and a countdown for the queued building. The side panel is
        /// then refreshed through its cache key.
        /// </summary>
        private void RefreshCamp()
        {
            var s = _state;
            for (int x = 0; x < GameConfig.GridWidth; x++)
            {
                for (int y = 0; y < GameConfig.GridHeight; y++)
                {
                    var b = GameLogic.At(s, x, y);
                    bool selected = x == _selX && y == _selY;
                    _cellImg[x, y].color = selected ? new Color(0.7f, 0.85f, 1f) : Color.white;
                    // Fire shows only on a furnace while GameLogic.IsWarm is true.
                    _cellFire[x, y].enabled = b != null && b.Type == BuildingType.Furnace && GameLogic.IsWarm(s);
                    if (b == null)
                    {
                        _cellIcon[x, y].enabled = false;
                        // An empty selected cell shows a plus to mark where a new building would
                        // go.
                        _cellText[x, y].text = selected ? "<size=28>+</size>" : "";
                    }
                    else
                    {
                        bool building = s.QueueBuildingId == b.Id;
                        _cellIcon[x, y].sprite = Art.Building(b.Type);
                        _cellIcon[x, y].enabled = _cellIcon[x, y].sprite != null;
                        // A queued building at level 0 is a new construction, so its icon is drawn
                        // at 45% opacity until it finishes.
                        _cellIcon[x, y].color = building && b.Level == 0 ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
                        _cellText[x, y].text = building
                            ? "<size=14>建造中 " + Clock(s.QueueFinishAt - Now()) + "</size>"
                            : GameConfig.Name(b.Type) + " <b>" + b.Level + "</b>";
                    }
                }
            }
            RefreshSide();
        }

        /// <summary>
        /// Selecting a camp cell clears the message and both redraw markers so the side panel
        /// rebuilds on the next frame.
        /// </summary>
        private void Select(int x, int y)
        {
            _selX = x;
            _selY = y;
            _msgText.text = "";
            _sideKey = null;
            _lastShownTick = 0;
        }

        /// <summary>
        /// Rebuilds the side panel only when its key changes. The key holds the selection, the
        /// queued building, and either the selected building's level and upgrade check or every
        /// type's build check on an empty cell, so a change in affordability or queue state also
        /// rebuilds the buttons. For empty cell (2, 3) with nothing queued it starts "2,3|0|" and
        /// then holds each type's check text followed by a semicolon.
        /// </summary>
        private void RefreshSide()
        {
            var s = _state;
            var b = _selX < 0 ? null : GameLogic.At(s, _selX, _selY);
            var key = new StringBuilder();
            key.Append(_selX).Append(',').Append(_selY).Append('|').Append(s.QueueBuildingId).Append('|');
            if (b != null) key.Append(b.Level).Append(GameLogic.CheckUpgrade(s, b.Id));
            else if (_selX >= 0)
                foreach (BuildingType t in Enum.GetValues(typeof(BuildingType)))
                    key.Append(GameLogic.CheckBuild(s, t, _selX, _selY)).Append(';');
            if (key.ToString() == _sideKey) return;
            _sideKey = key.ToString();

            UI.Clear(_side);
            // With no selection only the instructions are shown.
            if (_selX < 0)
            {
                UI.Height(UI.Label(_side, "点击左边的格子：\n空地可以建造，建筑可以升级。\n\n火炉需要煤炭，煤用完会变冷，产量减半。\n幸存者要吃食物。", 22), 300f);
                return;
            }
            if (b == null)
            {
                UI.Height(UI.Label(_side, "空地 — 选择要建造的建筑", 24), 36f);
                foreach (BuildingType t in Enum.GetValues(typeof(BuildingType)))
                {
                    // The furnace is not offered on empty land.
                    if (t == BuildingType.Furnace) continue;
                    var type = t;
                    string check = GameLogic.CheckBuild(s, t, _selX, _selY);
                    string label = GameConfig.Name(t) + "  <size=18>" + CostText(s, GameConfig.CostFor(t, 1)) + "  "
                        + Clock(GameLogic.BuildTime(s, t, 1)) + "</size>";
                    // A non-null check is the reason the build cannot happen; the button is still
                    // made, grey, with the reason on a second line.
                    if (check != null) label += "\n<size=16>" + check + "</size>";
                    // X and Y are read from the fields when clicked; the panel rebuilds whenever
                    // the selection changes, so they match the cell shown.
                    UI.Height(UI.Button(_side, label,
                        () => DoAction(new ActionRequest { Type = ActionType.Build, BuildingType = type, X = _selX, Y = _selY }),
                        check == null ? ColorOf(t) : Gray, size: 20), 64f);
                }
                return;
            }
            UI.Height(UI.Label(_side, GameConfig.Name(b.Type) + "  Lv." + b.Level, 30), 44f);
            UI.Height(UI.Label(_side, Describe(b), 20), 70f);
            // While this building is in the queue, no upgrade controls are shown.
            if (s.QueueBuildingId == b.Id) { UI.Height(UI.Label(_side, "正在建造…", 22), 40f); return; }
            string why = GameLogic.CheckUpgrade(s, b.Id);
            // Only these two reasons hide the upgrade controls; any other reason appears on a grey
            // button that can still be pressed.
            if (why == "已满级" || why == "需要先升级火炉")
            {
                UI.Height(UI.Label(_side, why, 22), 40f);
                return;
            }
            int next = b.Level + 1;
            UI.Height(UI.Label(_side, "升到 Lv." + next + "：" + CostText(s, GameConfig.CostFor(b.Type, next))
                + "\n用时 " + Clock(GameLogic.BuildTime(s, b.Type, next)), 20), 60f);
            int id = b.Id;
            // The building id is copied so the lambda keeps sending this building after the
            // selection changes.
            UI.Height(UI.Button(_side, why == null ? "升级" : "升级（" + why + "）",
                () => DoAction(new ActionRequest { Type = ActionType.Upgrade, BuildingId = id }),
                why == null ? new Color(0.3f, 0.6f, 0.35f) : Gray, size: 24), 56f);
        }

        private void OnToggleFurnace()
        {
            // The furnace button only sends a toggle; the new furnace state arrives in the reply
            // that DoAction installs.
            DoAction(new ActionRequest { Type = ActionType.ToggleFurnace });
        }

        /// <summary>
        /// Sends one player action and installs the state from the reply. _busy drops clicks while
        /// a request is pending. Any reply with a body replaces the state, even a refused one, and
        /// its Info or Error text goes to the message label. A battle in the reply is kept for the
        /// Explore tab.
        /// </summary>
        private async void DoAction(ActionRequest a)
        {
            if (_busy) return;
            _busy = true;
            var r = await _api.Act(a);
            _busy = false;
            if (r.Unauthorized) { Logout(); return; }
            if (r.Data == null) { _msgText.text = r.NetworkError ? "连不上服务器" : "出错了 (" + r.Status + ")"; return; }
            SetState(r.Data);
            _msgText.text = r.Data.Ok ? (r.Data.Info ?? "") : r.Data.Error;
            if (r.Data.Battle != null) _lastBattle = r.Data.Battle;
            _lastShownTick = 0;
        }

        /// <summary>
        /// Builds the side-panel description. The default branch checks academy, infirmary and camp
        /// types first and only then treats the building as a producer, naming the first resource
        /// with positive output in food, wood, coal order and falling back to iron.
        /// </summary>
        private static string Describe(Building b)
        {
            switch (b.Type)
            {
                case BuildingType.Furnace: return "营地的核心。等级决定其他建筑上限。\n点燃时每小时烧煤 " + b.Level * GameConfig.CoalBurnPerFurnaceLevelPerHour;
                case BuildingType.Shelter: return "容纳幸存者 " + b.Level * GameConfig.SurvivorsPerShelterLevel + " 人";
                default:
                    if (b.Type == BuildingType.Academy) return "在「科技」页研究科技。\n科技等级上限 = 研究所等级，等级越高研究越快";
                    if (b.Type == BuildingType.Infirmary) return "战斗损失先进医院变成伤兵，可在「军队」页治疗。\n容量 " + b.Level * PvpConfig.InfirmaryPerLevel + " 人";
                    if (TroopConfig.IsCamp(b.Type))
                        return "在「军队」页训练士兵。\n每批最多 " + TroopConfig.MaxBatch(b.Level) + " 人，等级越高训练越快";
                    var p = GameConfig.ProductionPerHour(b.Type, b.Level);
                    return "每小时产出：" + (p.Food > 0 ? "食物 " + p.Food : p.Wood > 0 ? "木材 " + p.Wood : p.Coal > 0 ? "煤炭 " + p.Coal : "钢铁 " + p.Iron);
            }
        }

        /// <summary>
        /// Formats an amount with its hourly rate in green or red: Res(12345, -30) gives "12.3K"
        /// followed by a red "-30/时". A zero rate counts as positive and shows "+0".
        /// </summary>
        private static string Res(double v, double perHour)
        {
            string rate = (perHour >= 0 ? "+" : "") + Num(perHour) + "/时";
            string color = perHour >= 0 ? "#9be89b" : "#ff8080";
            return Num(v) + " <size=16><color=" + color + ">" + rate + "</color></size>";
        }

        /// <summary>
        /// Lists each nonzero cost part and marks in red any the player cannot pay right now; a
        /// cost with no positive part gives an empty string.
        /// </summary>
        private static string CostText(PlayerState s, Cost c)
        {
            var sb = new StringBuilder();
            Part(sb, "食物", c.Food, s.Food);
            Part(sb, "木材", c.Wood, s.Wood);
            Part(sb, "煤炭", c.Coal, s.Coal);
            Part(sb, "钢铁", c.Iron, s.Iron);
            return sb.ToString();
        }

        private static void Part(StringBuilder sb, string name, double need, double have)
        {
            if (need <= 0) return;
            if (sb.Length > 0) sb.Append(' ');
            string text = name + Num(need);
            sb.Append(have >= need ? text : "<color=#ff8080>" + text + "</color>");
        }

        /// <summary>
        /// Compact number: a million or more becomes M, 10000 or more becomes K, each with one
        /// optional decimal; smaller values are floored. Examples: 9999.7 gives "9999", 12345 gives
        /// "12.3K", 2500000 gives "2.5M", -2.5 gives "-3".
        /// </summary>
        private static string Num(double v)
        {
            double a = Math.Abs(v);
            if (a >= 1000000) return (v / 1000000).ToString("0.#") + "M";
            if (a >= 10000) return (v / 1000).ToString("0.#") + "K";
            return Math.Floor(v).ToString("0");
        }

        /// <summary>
        /// Formats a countdown. Negative values show as 00:00. Under an hour it is mm:ss; otherwise
        /// total hours come first, so days fold into hours: 90061 seconds gives "25:01:01".
        /// </summary>
        private static string Clock(long sec)
        {
            if (sec < 0) sec = 0;
            var t = TimeSpan.FromSeconds(sec);
            return t.TotalHours >= 1 ? ((int)t.TotalHours) + ":" + t.ToString("mm\\:ss") : t.ToString("mm\\:ss");
        }

        /// <summary>
        /// Button colour per buildable type; types not listed use Gray.
        /// </summary>
        private static Color ColorOf(BuildingType t)
        {
            switch (t)
            {
                case BuildingType.Furnace: return new Color(0.85f, 0.4f, 0.15f);
                case BuildingType.Shelter: return new Color(0.5f, 0.4f, 0.65f);
                case BuildingType.Sawmill: return new Color(0.6f, 0.45f, 0.25f);
                case BuildingType.CoalMine: return new Color(0.3f, 0.55f, 0.3f);
                case BuildingType.IronMine: return new Color(0.3f, 0.3f, 0.32f);
                case BuildingType.HunterHut: return new Color(0.45f, 0.55f, 0.65f);
                default: return Gray;
            }
        }

        // ====== 联盟标签 ======

        private async void FetchAlliance()
        {
            // One alliance fetch at a time; the next deadline is set before awaiting so
            // RefreshAlliance does not start another while this one waits.
            if (_fetchingAlliance) return;
            _fetchingAlliance = true;
            _nextAllianceFetch = Time.time + AllianceRefreshSeconds;
            var r = await _api.GetAlliance();
            _fetchingAlliance = false;
            if (r.Unauthorized) { Logout(); return; }
            // A reply without data keeps the old alliance data; a new one forces a redraw.
            if (r.Data != null) { _allianceData = r.Data; _lastShownTick = 0; }
        }

        /// <summary>
        /// Sends an alliance action under the same _busy guard as player actions. The reply
        /// replaces _allianceData even when the action was refused, and its info or error text goes
        /// to the message label.
        /// </summary>
        private async void AllianceDo(AllianceAction a)
        {
            if (_busy) return;
            _busy = true;
            var r = await _api.AllianceAct(a);
            _busy = false;
            if (r.Unauthorized) { Logout(); return; }
            if (r.Data == null) { _msgText.text = r.NetworkError ? "连不上服务器" : "出错了 (" + r.Status + ")"; return; }
            _allianceData = r.Data;
            _msgText.text = r.Data.Ok ? (r.Data.Info ?? "") : r.Data.Error;
            _lastShownTick = 0;
            // These three rally actions are followed by a full Resync, because this path installs
            // alliance data only, not a player state.
            if (a.Type == AllianceActionType.StartRally || a.Type == AllianceActionType.JoinRally
                || a.Type == AllianceActionType.CancelRally)
                Resync();
        }

        /// <summary>
        /// Builds nothing directly: the layout depends on whether the player is in an alliance, so
        /// mode -1 makes RefreshAlliance build the right one once data has arrived.
        /// </summary>
        private void BuildAllianceView()
        {
            _allianceMode = -1;
            FetchAlliance();
        }

        /// <summary>
        /// Refetches on its timer, then rebuilds the whole view when membership switches between 0
        /// (none) and 1 (member); otherwise it refreshes the current layout. _sideKey is cleared on
        /// a switch so the new layout fills in at once.
        /// </summary>
        private void RefreshAlliance()
        {
            if (Time.time >= _nextAllianceFetch) FetchAlliance();
            if (_allianceData == null) return;
            int mode = _allianceData.Mine == null ? 0 : 1;
            if (mode != _allianceMode)
            {
                UI.Clear(_view);
                if (mode == 0) BuildNoAlliance();
                else BuildMyAlliance();
                _allianceMode = mode;
                _sideKey = null;
            }
            if (mode == 0) RefreshNoAlliance();
            else RefreshMyAlliance();
        }

        /// <summary>
        /// Two panels: a create form on the left and a list of alliances to join on the right,
        /// filled by RefreshNoAlliance.
        /// </summary>
        private void BuildNoAlliance()
        {
            var create = UI.Place(UI.Panel("Create", _view, PanelColor).rectTransform, 0.02f, 0.08f, 0.4f, 0.86f);
            UI.VList(create, 10f, 16);
            UI.Height(UI.Label(create, "创建联盟", 28), 40f);
            var name = UI.Height(UI.Input(create, "联盟名（2-12 个字）"), 46f);
            var tag = UI.Height(UI.Input(create, "简称（3 个字母或数字）"), 46f);
            // The tag field stops at three characters; if the server refuses the name or tag, its
            // error is shown in the message label.
            tag.characterLimit = 3;
            UI.Height(UI.Button(create, "创建",
                () => AllianceDo(new AllianceAction { Type = AllianceActionType.Create, Name = name.text, Tag = tag.text }),
                new Color(0.75f, 0.55f, 0.2f), size: 24), 54f);
            UI.Height(UI.Label(create, "<size=18>加入联盟后可以聊天、互相帮忙加速建造。\n你的城在地图上会显示联盟简称。</size>", 18), 80f);

            var join = UI.Place(UI.Panel("List", _view, PanelColor).rectTransform, 0.42f, 0.08f, 0.98f, 0.86f);
            UI.VList(join, 8f, 16);
            UI.Height(UI.Label(join, "加入联盟", 28), 40f);
            _allianceListBox = UI.Rect("Alliances", join);
            UI.VList(_allianceListBox, 8f, 0);
        }

        /// <summary>
        /// Rebuilds the alliance list only when an id, member count or leader name changes. A null
        /// list counts as empty.
        /// </summary>
        private void RefreshNoAlliance()
        {
            var list = _allianceData.List ?? new List<AllianceSummary>();
            var key = new StringBuilder("none|");
            foreach (var a in list) key.Append(a.Id).Append(':').Append(a.Members).Append(':').Append(a.LeaderName).Append(';');
            if (key.ToString() == _sideKey) return;
            _sideKey = key.ToString();

            UI.Clear(_allianceListBox);
            if (list.Count == 0)
            {
                UI.Height(UI.Label(_allianceListBox, "还没有联盟，创建第一个吧！", 22), 40f);
                return;
            }
            foreach (var a in list)
            {
                // The id is copied per iteration for the join button's lambda.
                int id = a.Id;
                var row = UI.Row(_allianceListBox, 50f);
                UI.Place(UI.Label(row, "[" + a.Tag + "] " + a.Name + "  <size=18>成员 " + a.Members + "/30  盟主 "
                    + a.LeaderName + "</size>", 22).rectTransform, 0f, 0f, 0.75f, 1f);
                UI.Place(UI.Button(row, "加入",
                    () => AllianceDo(new AllianceAction { Type = AllianceActionType.Join, AllianceId = id }),
                    new Color(0.25f, 0.45f, 0.7f), size: 22).GetComponent<RectTransform>(), 0.77f, 0.05f, 1f, 0.95f);
            }
        }

        /// <summary>
        /// Three panels: members with a leave button, chat with an input row, and a help column
        /// that also holds the rally area. Rows in _memberBox, _helpBox and _rallyBox are filled by
        /// RefreshMyAlliance.
        /// </summary>
        private void BuildMyAlliance()
        {
            var members = UI.Place(UI.Panel("Members", _view, PanelColor).rectTransform, 0.02f, 0.08f, 0.3f, 0.86f);
            UI.VList(members, 6f, 14);
            _allianceHeader = UI.Height(UI.Label(members, "", 24), 64f);
            _memberBox = UI.Rect("MemberList", members);
            UI.VList(_memberBox, 4f, 0);
            UI.Height(UI.Button(members, "退出联盟",
                () => AllianceDo(new AllianceAction { Type = AllianceActionType.Leave }), Gray, size: 20), 44f);

            var chat = UI.Place(UI.Panel("Chat", _view, PanelColor).rectTransform, 0.32f, 0.08f, 0.68f, 0.86f);
            UI.VList(chat, 6f, 14);
            UI.Height(UI.Label(chat, "联盟聊天", 24), 34f);
            _chatText = UI.Height(UI.Label(chat, "", 17), 380f);
            _chatText.verticalOverflow = VerticalWrapMode.Truncate;
            _chatText.alignment = TextAnchor.LowerLeft;
            var inputRow = UI.Row(chat, 46f);
            _chatInput = UI.Input(inputRow, "说点什么…");
            _chatInput.characterLimit = AllianceConfig.MaxChatLength;
            UI.Place(_chatInput.GetComponent<RectTransform>(), 0f, 0f, 0.75f, 1f, 2f);
            // onEndEdit also fires when the field loses focus, so a message is sent only if Enter
            // was pressed that frame.
            _chatInput.onEndEdit.AddListener(_ =>
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) SendChat();
            });
            UI.Place(UI.Button(inputRow, "发送", SendChat, new Color(0.25f, 0.45f, 0.7f), size: 20)
                .GetComponent<RectTransform>(), 0.77f, 0f, 1f, 1f, 2f);

            var help = UI.Place(UI.Panel("Help", _view, PanelColor).rectTransform, 0.7f, 0.08f, 0.98f, 0.86f);
            UI.VList(help, 6f, 14);
            UI.Height(UI.Label(help, "联盟帮助  <size=15><color=#aaaaaa>每次 -5% 建造时间</color></size>", 22), 30f);
            var helpRow = UI.Row(help, 40f);
            UI.Place(UI.Button(helpRow, "请求帮助",
                () => AllianceDo(new AllianceAction { Type = AllianceActionType.RequestHelp }),
                new Color(0.75f, 0.55f, 0.2f), size: 18).GetComponent<RectTransform>(), 0f, 0f, 0.49f, 1f);
            UI.Place(UI.Button(helpRow, "全部帮助",
                () => AllianceDo(new AllianceAction { Type = AllianceActionType.Help }),
                new Color(0.3f, 0.6f, 0.35f), size: 18).GetComponent<RectTransform>(), 0.51f, 0f, 1f, 1f);
            _helpBox = UI.Rect("HelpList", help);
            UI.VList(_helpBox, 4f, 0);

            UI.Height(UI.Label(help, "集结  <size=15><color=#aaaaaa>在地图上点目标发起</color></size>", 22), 30f);
            var rallyRow = UI.Row(help, 36f);
            _rallyInput = new InputField[TroopConfig.TypeCount];
            for (int i = 0; i < TroopConfig.TypeCount; i++)
            {
                var type = (TroopType)i;
                _rallyInput[i] = UI.Input(rallyRow, TroopConfig.Name(type));
                _rallyInput[i].contentType = InputField.ContentType.IntegerNumber;
                // Rally fields start at the troops of each type held when this layout is built and
                // are not updated afterwards.
                _rallyInput[i].text = TroopConfig.TypeTotal(_state.Troops, type).ToString();
                UI.Place(_rallyInput[i].GetComponent<RectTransform>(), (float)i / TroopConfig.TypeCount, 0f, (float)(i + 1) / TroopConfig.TypeCount, 1f, 2f);
            }
            _rallyBox = UI.Rect("RallyList", help);
            UI.VList(_rallyBox, 4f, 0);
        }

        /// <summary>
        /// Ignores blank text, clears the field before sending and refocuses it so several messages
        /// can be typed in a row. The text is not restored if the request fails.
        /// </summary>
        private void SendChat()
        {
            string text = _chatInput.text;
            if (string.IsNullOrWhiteSpace(text)) return;
            _chatInput.text = "";
            AllianceDo(new AllianceAction { Type = AllianceActionType.Chat, Text = text });
            _chatInput.ActivateInputField();
        }

        /// <summary>
        /// Runs every second. Header, chat text and rally countdowns are rewritten each time;
        /// member, help and rally rows are rebuilt only when the key changes. The key covers the
        /// leader, each member's contribution, each help request's count, finish time and whether
        /// this player already helped, and each rally's member count and whether it has launched.
        /// </summary>
        private void RefreshMyAlliance()
        {
            var info = _allianceData.Mine;
            long me = _allianceData.MyUid;
            bool leader = info.LeaderId == me;
            long now = Now();
            _allianceHeader.text = "[" + info.Tag + "] " + info.Name + "\n<size=18>成员 " + info.Members.Count + "/30</size>";

            var chat = new StringBuilder();
            // Shows only the last ShownChat messages: with 20 messages and a cap of 14 the loop
            // starts at index 6.
            for (int i = Math.Max(0, info.Chat.Count - ShownChat); i < info.Chat.Count; i++)
            {
                var m = info.Chat[i];
                string time = DateTimeOffset.FromUnixTimeSeconds(m.Time).ToLocalTime().ToString("HH:mm");
                string who = m.Uid == me ? "<color=#ffd060>" + m.Name + "</color>" : "<color=#9fc8ff>" + m.Name + "</color>";
                chat.Append("<color=#888888>").Append(time).Append("</color> ").Append(who).Append("：").Append(m.Text).Append('\n');
            }
            _chatText.text = info.Chat.Count == 0 ? "<color=#aaaaaa>还没有消息</color>" : chat.ToString();

            var key = new StringBuilder("mine|").Append(info.LeaderId).Append('|');
            foreach (var m in info.Members) key.Append(m.Uid).Append(':').Append(m.Contribution).Append(';');
            key.Append('|');
            foreach (var h in info.Helps)
                key.Append(h.Id).Append(':').Append(h.Helps).Append(':').Append(h.Helpers.Contains(me)).Append(':').Append(h.FinishAt).Append(';');
            key.Append('|');
            foreach (var r in info.Rallies)
                key.Append(r.Id).Append(':').Append(r.Members.Count).Append(':').Append(now >= r.LaunchAt).Append(';');
            // Runs before the key check so countdowns move every second even when the rows are not
            // rebuilt.
            RefreshRallyLabels(now);
            if (key.ToString() == _sideKey) return;
            _sideKey = key.ToString();

            UI.Clear(_memberBox);
            // Sorts a copy, highest contribution first, leaving the order in _allianceData
            // untouched.
            var members = new List<AllianceMember>(info.Members);
            members.Sort((a, b) => b.Contribution.CompareTo(a.Contribution));
            for (int i = 0; i < members.Count && i < ShownMembers; i++)
            {
                var m = members[i];
                long uid = m.Uid;
                var row = UI.Row(_memberBox, 30f);
                string text = (m.Uid == info.LeaderId ? "<color=#ffd060>[盟主]</color> " : "") + m.Name
                    + "  <size=16>贡献 " + m.Contribution + "</size>";
                UI.Place(UI.Label(row, text, 18).rectTransform, 0f, 0f, leader ? 0.75f : 1f, 1f);
                // Only the leader gets kick buttons, and not on their own row.
                if (leader && uid != me)
                    UI.Place(UI.Button(row, "踢出",
                        () => AllianceDo(new AllianceAction { Type = AllianceActionType.Kick, Uid = uid }),
                        Gray, size: 16).GetComponent<RectTransform>(), 0.77f, 0.05f, 1f, 0.95f);
            }
            // When the list is cut off, a footer gives the full member count.
            if (members.Count > ShownMembers)
                UI.Height(UI.Label(_memberBox, "…等 " + members.Count + " 人", 16), 24f);

            UI.Clear(_helpBox);
            if (info.Helps.Count == 0)
                UI.Height(UI.Label(_helpBox, "<color=#aaaaaa>暂时没有帮助请求</color>", 18), 28f);
            // The overflow note is added above the first ShownHelps rows and points to the
            // help-all button.
            if (info.Helps.Count > ShownHelps)
                UI.Height(UI.Label(_helpBox, "<size=15><color=#aaaaaa>共 " + info.Helps.Count + " 个请求，点「全部帮助」</color></size>", 15), 20f);
            for (int i = 0; i < info.Helps.Count && i < ShownHelps; i++)
            {
                var h = info.Helps[i];
                int id = h.Id;
                // The help button appears only if this player neither owns the request nor is
                // already among its helpers.
                bool canHelp = h.Uid != me && !h.Helpers.Contains(me);
                var row = UI.Row(_helpBox, 46f);
                UI.Place(UI.Label(row, h.Name + "：" + h.What + "\n<size=15>已帮 " + h.Helps + "/10</size>", 16).rectTransform,
                    0f, 0f, canHelp ? 0.7f : 1f, 1f);
                if (canHelp)
                    UI.Place(UI.Button(row, "帮助",
                        () => AllianceDo(new AllianceAction { Type = AllianceActionType.Help, RequestId = id }),
                        new Color(0.3f, 0.6f, 0.35f), size: 18).GetComponent<RectTransform>(), 0.72f, 0.05f, 1f, 0.95f);
            }
            BuildRallyList(info, me, now);
        }

        /// <summary>
        /// Rebuilds up to ShownRallies rows and records each label with its rally so
        /// RefreshRallyLabels can update it.
        /// </summary>
        private void BuildRallyList(AllianceInfo info, long me, long now)
        {
            UI.Clear(_rallyBox);
            _rallyLabels.Clear();
            if (info.Rallies.Count == 0)
                UI.Height(UI.Label(_rallyBox, "<color=#aaaaaa>暂时没有集结</color>", 18), 28f);
            for (int i = 0; i < info.Rallies.Count && i < ShownRallies; i++)
            {
                var rally = info.Rallies[i];
                int id = rally.Id;
                bool waiting = now < rally.LaunchAt;
                bool joined = false;
                foreach (var m in rally.Members)
                    if (m.Uid == me) joined = true;
                var row = UI.Row(_rallyBox, 46f);
                // Buttons exist only before launch: the rally leader gets cancel and a player who
                // has not joined gets join; the leader is checked first, so a leader never sees
                // join. Join reads the troop fields when clicked.
                bool hasButton = waiting && (rally.LeaderUid == me || !joined);
                var label = UI.Label(row, "", 15);
                UI.Place(label.rectTransform, 0f, 0f, hasButton ? 0.72f : 1f, 1f);
                _rallyLabels.Add(new KeyValuePair<Text, Rally>(label, rally));
                if (!hasButton) continue;
                if (rally.LeaderUid == me)
                    UI.Place(UI.Button(row, "取消",
                        () => AllianceDo(new AllianceAction { Type = AllianceActionType.CancelRally, RallyId = id }),
                        Gray, size: 16).GetComponent<RectTransform>(), 0.74f, 0.08f, 1f, 0.92f);
                else
                    UI.Place(UI.Button(row, "加入",
                        () => AllianceDo(new AllianceAction { Type = AllianceActionType.JoinRally, RallyId = id, Troops = RallyTroops() }),
                        new Color(0.75f, 0.35f, 0.25f), size: 16).GetComponent<RectTransform>(), 0.74f, 0.08f, 1f, 0.92f);
            }
            RefreshRallyLabels(now);
        }

        /// <summary>
        /// Rewrites each recorded rally label: leader, target (a player's city or a monster with
        /// its level), member count, troops summed over all members, and a countdown to launch or,
        /// after launch, to arrival.
        /// </summary>
        private void RefreshRallyLabels(long now)
        {
            foreach (var pair in _rallyLabels)
            {
                var rally = pair.Value;
                int troops = 0;
                foreach (var m in rally.Members) troops += PvpLogic.Sum(m.Troops);
                string target = rally.TargetKind == TileKind.City
                    ? "「" + rally.TargetName + "」的城"
                    : "Lv." + rally.MonsterLevel + " " + rally.TargetName;
                string when = now < rally.LaunchAt
                    ? "<color=#ffd060>" + Clock(rally.LaunchAt - now) + " 后出发</color>"
                    : "<color=#ffd060>行军中，" + Clock(rally.ArriveAt - now) + " 后抵达</color>";
                pair.Key.text = rally.LeaderName + " → " + target + "\n" + rally.Members.Count + "/10 人 · 兵力 " + troops + " · " + when;
            }
        }

        /// <summary>
        /// Reads the rally fields, counting empty or invalid text as 0, and passes them with the
        /// current troops to TroopConfig.PickHighest for the counts sent.
        /// </summary>
        private int[] RallyTroops()
        {
            var want = new int[TroopConfig.TypeCount];
            for (int i = 0; i < want.Length; i++) want[i] = ParseInt(_rallyInput[i].text);
            return TroopConfig.PickHighest(_state.Troops, want);
        }

        // ====== 军队标签 ======

        private void BuildArmyView()
        {
            // Left panel: per troop type an info line, a status line, and a row with count field,
            // tier selector, train and promote buttons, then the infirmary line and heal button.
            // Right panel: march status and recent reports. RefreshArmy fills the texts each
            // second.
            const int types = TroopConfig.TypeCount;
            _troopInfo = new Text[types];
            _trainStatus = new Text[types];
            _trainInput = new InputField[types];
            _tierBtnText = new Text[types];
            var train = UI.Place(UI.Panel("Training", _view, PanelColor).rectTransform, 0.02f, 0.08f, 0.5f, 0.86f);
            UI.VList(train, 6f, 16);
            UI.Height(UI.Label(train, "兵营训练  <size=15><color=#aaaaaa>选阶级后训练；晋升 = 把低一阶升到所选阶</color></size>", 26), 40f);
            for (int i = 0; i < types; i++)
            {
                var type = (TroopType)i;
                var infoRow = UI.Row(train, 32f);
                UI.Place(UI.Icon(infoRow, Art.Troop(type)).rectTransform, 0f, 0f, 0.07f, 1f);
                _troopInfo[i] = UI.Label(infoRow, "", 22);
                UI.Place(_troopInfo[i].rectTransform, 0.08f, 0f, 1f, 1f);
                _trainStatus[i] = UI.Height(UI.Label(train, "", 18), 26f);

                var row = UI.Row(train, 46f);
                _trainInput[i] = UI.Input(row, "数量");
                _trainInput[i].contentType = InputField.ContentType.IntegerNumber;
                UI.Place(_trainInput[i].GetComponent<RectTransform>(), 0f, 0f, 0.28f, 1f, 2f);
                // input and index are captured per type; the tier is read from _tierSel when a
                // button is pressed, so changing it afterwards affects the next request.
                var input = _trainInput[i];
                int index = i;
                var tierBtn = UI.Button(row, "", () => CycleTier(index), Gray, size: 20);
                UI.Place(tierBtn.GetComponent<RectTransform>(), 0.3f, 0f, 0.48f, 1f, 2f);
                _tierBtnText[i] = tierBtn.GetComponentInChildren<Text>();
                UI.Place(UI.Button(row, "训练",
                    () => DoAction(new ActionRequest { Type = ActionType.Train, TroopType = type, Tier = _tierSel[index], Count = ParseInt(input.text) }),
                    new Color(0.3f, 0.6f, 0.35f), size: 20).GetComponent<RectTransform>(), 0.5f, 0f, 0.74f, 1f, 2f);
                UI.Place(UI.Button(row, "晋升",
                    () => DoAction(new ActionRequest { Type = ActionType.Promote, TroopType = type, Tier = _tierSel[index], Count = ParseInt(input.text) }),
                    new Color(0.6f, 0.4f, 0.7f), size: 20).GetComponent<RectTransform>(), 0.76f, 0f, 1f, 1f, 2f);
                UI.Height(UI.Rect("Gap", train), 2f);
            }
            var woundedRow = UI.Row(train, 48f);
            UI.Place(UI.Icon(woundedRow, Art.Building(BuildingType.Infirmary)).rectTransform, 0f, 0.05f, 0.08f, 0.95f);
            _woundedText = UI.Label(woundedRow, "", 18);
            UI.Place(_woundedText.rectTransform, 0.09f, 0f, 1f, 1f);
            var heal = UI.Button(train, "", () => DoAction(new ActionRequest { Type = ActionType.Heal }),
                new Color(0.3f, 0.55f, 0.6f), size: 18);
            UI.Height(heal, 40f);
            _healBtnText = heal.GetComponentInChildren<Text>();

            var marches = UI.Place(UI.Panel("Marches", _view, PanelColor).rectTransform, 0.52f, 0.08f, 0.98f, 0.86f);
            UI.VList(marches, 6f, 16);
            UI.Height(UI.Label(marches, "出征", 28), 40f);
            UI.Height(UI.Label(marches, "<size=18>在「地图」页点野怪或资源点派兵。</size>", 18), 26f);
            _marchStatus = UI.Height(UI.Label(marches, "", 20), 56f);
            UI.Height(UI.Label(marches, "战报", 24), 34f);
            _reportText = UI.Height(UI.Label(marches, "", 17), 300f);
        }

        /// <summary>
        /// Advances one type's tier and wraps to 1 after the highest tier its camp allows: with a
        /// maximum of 3 it goes 1, 2, 3, 1. Without a camp the maximum is 1, so it stays at 1.
        /// </summary>
        private void CycleTier(int type)
        {
            var camp = ArmyLogic.CampOf(_state, (TroopType)type);
            int max = camp == null ? 1 : TroopConfig.MaxTierFor(camp.Level);
            _tierSel[type] = _tierSel[type] >= max ? 1 : _tierSel[type] + 1;
            _lastShownTick = 0;
        }

        /// <summary>
        /// Redraws the army tab each second: per-type counts by tier, camp and job status,
        /// infirmary, heal cost, march status and the latest reports.
        /// </summary>
        private void RefreshArmy()
        {
            var s = _state;
            long now = Now();
            for (int i = 0; i < TroopConfig.TypeCount; i++)
            {
                var type = (TroopType)i;
                var tiers = new StringBuilder();
                for (int tier = 1; tier <= TroopConfig.MaxTier; tier++)
                {
                    int n = s.Troops[TroopConfig.Slot(type, tier)];
                    if (n > 0) tiers.Append(tiers.Length > 0 ? " · " : "").Append("T").Append(tier).Append(" ").Append(n);
                }
                _troopInfo[i].text = TroopConfig.Name(type) + "  在城 " + TroopConfig.TypeTotal(s.Troops, type) + "  <size=16>"
                    + (tiers.Length > 0 ? "（" + tiers + "）" : "") + "  克制 " + TroopConfig.Beats(type) + "</size>";

                var camp = ArmyLogic.CampOf(s, type);
                var job = ArmyLogic.JobOf(s, type);
                int maxTier = camp == null ? 1 : TroopConfig.MaxTierFor(camp.Level);
                // Keeps the selection valid when the allowed maximum drops below it.
                if (_tierSel[i] > maxTier) _tierSel[i] = maxTier;
                int tierSel = _tierSel[i];
                _tierBtnText[i].text = "T" + tierSel + " ▸";
                // Status order: missing camp, then a running job, then the camp's limits and the
                // per-unit cost at the selected tier. A FromTier above 0 marks a promotion;
                // otherwise the job is training, shown as at least T1.
                if (camp == null)
                    _trainStatus[i].text = "<color=#aaaaaa>需要先在营地建造" + GameConfig.Name(TroopConfig.Camp(type)) + "</color>";
                else if (job != null)
                    _trainStatus[i].text = "<color=#ffd060>"
                        + (job.FromTier > 0 ? "晋升中 T" + job.FromTier + "→T" + job.Tier : "训练中 T" + Mathf.Max(1, job.Tier))
                        + " " + job.Count + " 人，剩余 " + Clock(job.FinishAt - now) + "</color>";
                else
                    _trainStatus[i].text = "<size=16>" + GameConfig.Name(camp.Type) + " Lv." + camp.Level + "（可练到 T" + maxTier
                        + "）· 每批 " + TroopConfig.MaxBatch(camp.Level) + " · T" + tierSel + " 每人 "
                        + CostText(s, TroopConfig.UnitCost(type, tierSel)) + "</size>";
            }

            // A capacity of 0 is treated as having no infirmary. Wounded and healing counts are
            // joined per type with slashes.
            int capacity = PvpLogic.Capacity(s);
            _woundedText.text = capacity == 0
                ? "<color=#aaaaaa>建造医院后，战斗损失会先变成伤兵（打野怪除外）</color>"
                : "医院 " + PvpLogic.Occupied(s) + "/" + capacity + "    伤兵 " + string.Join("/", TroopConfig.ByType(s.Wounded)) + "（盾/枪/弓）"
                  + (s.Healing != null
                      ? "\n<color=#ffd060>治疗中 " + string.Join("/", TroopConfig.ByType(s.Healing.Troops)) + "，剩余 " + Clock(s.Healing.FinishAt - now) + "</color>"
                      : "");
            // The heal label shows the cost of healing all wounded and appends the reason when
            // CheckHeal returns one.
            string healWhy = PvpLogic.CheckHeal(s);
            _healBtnText.text = "治疗全部伤兵（" + CostText(s, PvpLogic.HealCost(s.Wounded)) + "）" + (healWhy != null ? " · " + healWhy : "");
            _marchStatus.text = MarchText(s, now);

            if (s.Reports.Count == 0)
            {
                _reportText.text = "<color=#aaaaaa>还没有战报</color>";
                return;
            }
            var sb = new StringBuilder();
            // Up to ShownReports reports in stored order, each with its title (or a monster name
            // built from its level when Title is null), sent and lost troops, any loot, and the
            // last entry of Lines, so Lines must not be empty.
            for (int i = 0; i < s.Reports.Count && i < ShownReports; i++)
            {
                var r = s.Reports[i];
                sb.Append(r.Title ?? "Lv." + r.MonsterLevel + " " + TroopConfig.MonsterName(r.MonsterLevel)).Append("  ")
                    .Append(r.Won ? "<color=#9be89b>成功</color>" : "<color=#ff8080>失败</color>").Append('\n');
                sb.Append("派出 ").Append(string.Join("/", TroopConfig.ByType(r.Sent)))
                    .Append("    损失 ").Append(string.Join("/", TroopConfig.ByType(r.Lost))).Append("（盾/枪/弓）\n");
                string loot = LootText(r.Loot, r.LootXp);
                if (loot.Length > 0) sb.Append("获得：").Append(loot).Append('\n');
                sb.Append("<color=#aaaaaa>").Append(r.Lines[r.Lines.Count - 1]).Append("</color>\n\n");
            }
            _reportText.text = sb.ToString();
        }

        /// <summary>
        /// Describes the current march: none; a rally march before its fight; an outbound gather,
        /// city attack or monster attack, saying it has arrived and waits once the arrival time
        /// passes; or, after the fight, the gather or return phase with time until home.
        /// </summary>
        private static string MarchText(PlayerState s, long now)
        {
            var m = s.March;
            if (m == null) return "部队在城里待命";
            string at = "(" + m.TargetX + "," + m.TargetY + ")";
            if (m.Rally && !m.Fought)
                return "<color=#ffd060>参加集结 " + at + "，抵达 " + Clock(m.ArriveAt - now) + "（详情见联盟页）</color>";
            if (!m.Fought)
            {
                long left = m.ArriveAt - now;
                return "<color=#ffd060>" + (m.Gather ? "前往采集 " : m.Pvp ? "前往进攻「" + m.DefenderName + "」" : "前往攻打 ")
                    + at + "，" + (left > 0 ? "抵达 " + Clock(left) : "到达，等待结果…") + "</color>";
            }
            string state = m.Gather ? "采集中/返回中" : m.Won ? "得胜返回中" : "战败返回中";
            return "<color=#ffd060>" + state + " " + at + "，到家 " + Clock(m.ReturnAt - now) + "</color>";
        }

        /// <summary>
        /// Lists positive loot parts and XP separated by spaces; Trim drops the trailing space, so
        /// no loot gives an empty string, which the caller checks.
        /// </summary>
        private static string LootText(Cost c, double xp)
        {
            var sb = new StringBuilder();
            if (c.Food > 0) sb.Append("食物 ").Append(c.Food).Append(' ');
            if (c.Wood > 0) sb.Append("木材 ").Append(c.Wood).Append(' ');
            if (c.Coal > 0) sb.Append("煤炭 ").Append(c.Coal).Append(' ');
            if (c.Iron > 0) sb.Append("钢铁 ").Append(c.Iron).Append(' ');
            if (xp > 0) sb.Append("经验 ").Append(xp);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Empty or non-numeric input becomes 0.
        /// </summary>
        private static int ParseInt(string s)
        {
            return int.TryParse(s, out int v) ? v : 0;
        }

        // ====== 探险标签 ======

        private void BuildExploreView()
        {
            // Only two empty panels; RefreshExplore fills them.
            _exploreLeft = UI.Place(UI.Panel("Explore", _view, PanelColor).rectTransform, 0.02f, 0.08f, 0.5f, 0.86f);
            UI.VList(_exploreLeft, 10f, 16);
            _exploreLog = UI.Place(UI.Panel("BattleLog", _view, PanelColor).rectTransform, 0.52f, 0.08f, 0.98f, 0.86f);
            UI.VList(_exploreLog, 4f, 16);
        }

        /// <summary>
        /// Rebuilds both panels when the stage, team, team power, idle time in whole minutes or
        /// last battle changes. Idle hours times 60 makes that part of the key change once a
        /// minute: 1.5 hours gives 90.
        /// </summary>
        private void RefreshExplore()
        {
            var s = _state;
            double idle = HeroLogic.IdleHours(s, Now());
            string key = s.ExploreStage + "|" + string.Join(",", s.Team) + "|" + HeroLogic.TeamPower(s) + "|"
                + (long)(idle * 60) + "|" + (_lastBattle == null ? 0 : _lastBattle.GetHashCode());
            if (key == _sideKey) return;
            _sideKey = key;

            UI.Clear(_exploreLeft);
            int stage = s.ExploreStage;
            UI.Height(UI.Label(_exploreLeft, "探险 · 第 " + stage + " 关", 32), 48f);
            double mine = HeroLogic.TeamPower(s);
            double enemy = HeroLogic.EnemyPower(stage);
            // Green when the team's power is at least the stage's enemy power, red otherwise.
            string color = mine >= enemy ? "#9be89b" : "#ff8080";
            UI.Height(UI.Label(_exploreLeft, "我方战力 <color=" + color + ">" + Num(mine) + "</color>    敌方战力 " + Num(enemy), 22), 34f);
            var names = new List<string>();
            foreach (int id in s.Team) names.Add(HeroConfig.Def(id).Name);
            UI.Height(UI.Label(_exploreLeft, "上阵：" + (names.Count == 0 ? "无（去英雄页上阵）" : string.Join("、", names)), 20), 30f);
            UI.Height(UI.Label(_exploreLeft, "<size=18>首通奖励：招募令 ×" + HeroConfig.StageTickets(stage) + "，经验 " + HeroConfig.StageXp(stage)
                + "，食物 " + HeroConfig.StageResources(stage).Food + "，木材 " + HeroConfig.StageResources(stage).Wood + "</size>", 18), 30f);
            UI.Height(UI.Button(_exploreLeft, "挑战", () => DoAction(new ActionRequest { Type = ActionType.Challenge }),
                new Color(0.75f, 0.35f, 0.25f), size: 26), 60f);

            // Idle rates depend on the stages already cleared, one less than the current stage.
            int cleared = stage - 1;
            UI.Height(UI.Label(_exploreLeft, "\n挂机收益（最多攒 12 小时）", 24), 56f);
            UI.Height(UI.Label(_exploreLeft, "已累计 " + Clock((long)(idle * 3600))
                + "\n可领取：经验 " + Math.Floor(idle * HeroConfig.IdleXpPerHour(cleared)) + "，食物 " + Math.Floor(idle * HeroConfig.IdleFoodPerHour(cleared))
                + "\n<size=18>每小时：经验 " + HeroConfig.IdleXpPerHour(cleared) + "，食物 " + HeroConfig.IdleFoodPerHour(cleared) + "（通关越多越高）</size>", 20), 90f);
            UI.Height(UI.Button(_exploreLeft, "领取", () => DoAction(new ActionRequest { Type = ActionType.ClaimIdle }),
                new Color(0.3f, 0.6f, 0.35f), size: 24), 54f);

            UI.Clear(_exploreLog);
            if (_lastBattle == null)
            {
                UI.Height(UI.Label(_exploreLog, "战斗记录会显示在这里。", 22), 40f);
                return;
            }
            UI.Height(UI.Label(_exploreLog, "第 " + _lastBattle.Stage + " 关  "
                + (_lastBattle.Win ? "<color=#9be89b>胜利</color>" : "<color=#ff8080>失败</color>"), 28), 42f);
            var lines = _lastBattle.Lines;
            int skipped = Math.Max(0, lines.Count - BattleLogLines);
            if (skipped > 0)
                UI.Height(UI.Label(_exploreLog, "<size=16>……（省略前 " + skipped + " 回合）</size>", 16), 22f);
            for (int i = skipped; i < lines.Count; i++)
                UI.Height(UI.Label(_exploreLog, lines[i], 17), i == lines.Count - 1 ? 48f : 24f);
        }

        // ====== 英雄标签 ======

        private void BuildHeroesView()
        {
            // Two empty panels; RefreshHeroes fills the list and detail.
            _heroList = UI.Place(UI.Panel("HeroList", _view, PanelColor).rectTransform, 0.02f, 0.08f, 0.5f, 0.86f);
            UI.VList(_heroList, 8f, 14);
            _heroDetail = UI.Place(UI.Panel("HeroDetail", _view, PanelColor).rectTransform, 0.52f, 0.08f, 0.98f, 0.86f);
            UI.VList(_heroDetail, 10f, 16);
        }

        /// <summary>
        /// Rebuilds list and detail when the selection, tickets, whole hero XP, furnace level,
        /// team, or any owned hero's level, stars or shards change. The furnace level is included
        /// because it sets the level cap shown.
        /// </summary>
        private void RefreshHeroes()
        {
            var s = _state;
            var key = new StringBuilder();
            key.Append(_selHero).Append('|').Append(s.RecruitTickets).Append('|').Append((long)s.HeroXp).Append('|')
                .Append(GameLogic.FurnaceLevel(s)).Append('|').Append(string.Join(",", s.Team)).Append('|');
            foreach (var h in s.Heroes)
                key.Append(h.DefId).Append(':').Append(h.Level).Append(':').Append(h.Stars).Append(':').Append(h.Shards).Append(';');
            if (key.ToString() == _sideKey) return;
            _sideKey = key.ToString();

            UI.Clear(_heroList);
            UI.Height(UI.Label(_heroList, "招募令 " + s.RecruitTickets + "    英雄经验 " + Num(s.HeroXp), 22), 34f);
            UI.Height(UI.Button(_heroList, "招募 ×1（消耗 1 招募令）", () => DoAction(new ActionRequest { Type = ActionType.Recruit }),
                s.RecruitTickets > 0 ? new Color(0.75f, 0.55f, 0.2f) : Gray, size: 22), 54f);
            foreach (var def in HeroConfig.All)
            {
                var hero = HeroLogic.Find(s, def.Id);
                int id = def.Id;
                string text;
                if (hero == null)
                    text = "【" + HeroConfig.RarityName(def.Rarity) + "】" + def.Name + "  <size=18>未获得</size>";
                else
                {
                    text = "【" + HeroConfig.RarityName(def.Rarity) + "】" + def.Name + "  Lv." + hero.Level + " " + Stars(hero.Stars)
                        + "  <size=18>战力 " + Num(HeroConfig.Power(HeroConfig.Stats(hero))) + "</size>";
                    if (s.Team.Contains(def.Id)) text += "  <color=#ffd060>[上阵]</color>";
                }
                // Unowned heroes get a grey button and a faded portrait; the selected hero's
                // colour is moved 30% toward white.
                var color = hero == null ? Gray : RarityColor(def.Rarity);
                if (id == _selHero) color = Color.Lerp(color, Color.white, 0.3f);
                // Selecting a hero resets the key and tick so the detail panel rebuilds on the
                // next frame.
                var button = UI.Button(_heroList, text, () => { _selHero = id; _sideKey = null; _lastShownTick = 0; }, color, size: 20);
                UI.Height(button, 52f);
                UI.ButtonIcon(button, Art.Hero(def.Id), 0.1f, hero == null ? new Color(1f, 1f, 1f, 0.4f) : Color.white);
            }

            UI.Clear(_heroDetail);
            var sel = HeroConfig.Def(_selHero);
            var mine = HeroLogic.Find(s, _selHero);
            var head = UI.Row(_heroDetail, 64f);
            UI.Place(UI.Icon(head, Art.Hero(sel.Id)).rectTransform, 0f, 0f, 0.16f, 1f);
            UI.Place(UI.Label(head, sel.Name, 32).rectTransform, 0.18f, 0f, 1f, 1f);
            UI.Height(UI.Label(_heroDetail, HeroConfig.RarityName(sel.Rarity) + "英雄", 20), 28f);
            // For a hero not yet owned, skills are shown at level 1 and no action buttons are
            // drawn.
            if (mine == null)
            {
                UI.Height(UI.Label(_heroDetail, "还没有获得这个英雄。去招募吧！", 22), 40f);
                UI.Height(UI.Label(_heroDetail, SkillsText(sel.Id, 1), 18), 96f);
                return;
            }
            var stats = HeroConfig.Stats(mine);
            int maxLevel = HeroConfig.MaxLevel(GameLogic.FurnaceLevel(s));
            UI.Height(UI.Label(_heroDetail, "等级 " + mine.Level + " / " + maxLevel + "    星级 " + Stars(mine.Stars)
                + "\n攻击 " + Num(stats.Atk) + "    防御 " + Num(stats.Def) + "    生命 " + Num(stats.Hp)
                + "\n战力 " + Num(HeroConfig.Power(stats)) + "    碎片 " + mine.Shards, 22), 100f);
            UI.Height(UI.Label(_heroDetail, SkillsText(mine.DefId, SkillConfig.Level(mine)), 18), 96f);

            string levelWhy = HeroLogic.CheckLevelUp(s, mine.DefId);
            UI.Height(UI.Button(_heroDetail, "升级（经验 " + Num(HeroConfig.LevelUpXp(mine.Level)) + "）"
                + (levelWhy == null ? "" : "\n<size=16>" + levelWhy + "</size>"),
                () => DoAction(new ActionRequest { Type = ActionType.HeroLevelUp, HeroId = _selHero }),
                levelWhy == null ? new Color(0.3f, 0.6f, 0.35f) : Gray, size: 22), 60f);

            string starWhy = HeroLogic.CheckStarUp(s, mine.DefId);
            // Below MaxStars the label shows owned and needed shards plus any reason from
            // CheckStarUp.
            string starLabel = mine.Stars < HeroConfig.MaxStars
                ? "升星（碎片 " + mine.Shards + " / " + HeroConfig.StarUpShards(mine.Stars) + "）" + (starWhy == null ? "" : "\n<size=16>" + starWhy + "</size>")
                : "已满星";
            UI.Height(UI.Button(_heroDetail, starLabel,
                () => DoAction(new ActionRequest { Type = ActionType.HeroStarUp, HeroId = _selHero }),
                starWhy == null ? new Color(0.6f, 0.4f, 0.7f) : Gray, size: 22), 60f);

            bool inTeam = s.Team.Contains(mine.DefId);
            // The join button shows the current team size out of 3.
            UI.Height(UI.Button(_heroDetail, inTeam ? "下阵" : "上阵（" + s.Team.Count + " / 3）",
                () => DoAction(new ActionRequest { Type = ActionType.ToggleTeam, HeroId = _selHero }),
                inTeam ? Gray : new Color(0.25f, 0.45f, 0.7f), size: 22), 56f);
            UI.Height(UI.Label(_heroDetail, "<size=16>重复招募的英雄变成碎片，用来升星；升星同时提升技能等级。</size>", 16), 28f);
        }

        /// <summary>
        /// One star character per star.
        /// </summary>
        private static string Stars(int n)
        {
            return new string('★', n);
        }

        /// <summary>
        /// Describes both skills of a hero at the given level: the exploration skill and the
        /// expedition skill.
        /// </summary>
        private static string SkillsText(int heroId, int level)
        {
            var explore = SkillConfig.Explore(heroId);
            var expedition = SkillConfig.Expedition(heroId);
            return "<color=#ffd060>探险</color> " + explore.Name + " Lv." + level + "：" + explore.Text(level)
                + "\n<color=#9fc8ff>出征</color> " + expedition.Name + " Lv." + level + "：" + expedition.Text(level)
                + "\n<size=15><color=#aaaaaa>出征技能在英雄上阵时对部队生效</color></size>";
        }

        /// <summary>
        /// Button colour by rarity; anything other than Rare and Epic uses the default.
        /// </summary>
        private static Color RarityColor(Rarity r)
        {
            switch (r)
            {
                case Rarity.Rare: return new Color(0.25f, 0.45f, 0.75f);
                case Rarity.Epic: return new Color(0.55f, 0.3f, 0.7f);
                default: return new Color(0.35f, 0.45f, 0.5f);
            }
        }

        // ====== 地图标签 ======

        private static long TileKey(int x, int y) => x * 100000L + y;

        /// <summary>
        /// Looks up the fetched object at world (x, y) through TileKey, which packs the pair as x *
        /// 100000 + y, so (3, 7) becomes 300007; keys stay distinct while y is below 100000. Empty
        /// tiles and tiles outside the last fetch give null.
        /// </summary>
        private WorldObject ObjAt(int x, int y)
        {
            return _worldAt.TryGetValue(TileKey(x, y), out var o) ? o : null;
        }

        // 当前视野是否都在已拉取的范围内
        private bool ViewFetched()
        {
            // With MapCols 13 and MapRows 9 the view spans camX-6..camX+6 and camY-4..camY+4, and
            // all four edges must lie inside the fetched box.
            return _camX - MapCols / 2 >= _fx0 && _camX + MapCols / 2 <= _fx1
                && _camY - MapRows / 2 >= _fy0 && _camY + MapRows / 2 <= _fy1;
        }

        /// <summary>
        /// Requests the view plus FetchMargin on every side; at camera (50, 50) that is x 38..62
        /// and y 40..60. The box comes from the camera at request time and is stored only on
        /// success, together with a full refill of _worldAt. One fetch runs at a time.
        /// </summary>
        private async void FetchWorld()
        {
            if (_fetchingWorld) return;
            _fetchingWorld = true;
            _nextWorldFetch = Time.time + WorldRefreshSeconds;
            int x0 = _camX - MapCols / 2 - FetchMargin;
            int x1 = _camX + MapCols / 2 + FetchMargin;
            int y0 = _camY - MapRows / 2 - FetchMargin;
            int y1 = _camY + MapRows / 2 + FetchMargin;
            var r = await _api.GetWorld(x0, y0, x1, y1);
            _fetchingWorld = false;
            if (r.Unauthorized) { Logout(); return; }
            // A refused or empty reply keeps the previous box and objects.
            if (r.Data == null || !r.Data.Ok) return;
            _fx0 = x0;
            _fy0 = y0;
            _fx1 = x1;
            _fy1 = y1;
            _world = r.Data;
            _worldAt.Clear();
            // _worldAt is refilled from scratch, so objects missing from the new reply disappear
            // locally.
            foreach (var o in _world.Objects) _worldAt[TileKey(o.X, o.Y)] = o;
            _lastShownTick = 0;
        }

        /// <summary>
        /// The first visit centres on the player's city. The grid is MapCols by MapRows buttons
        /// with row 0 at the top, each with background, icon and label that RefreshMap updates. A
        /// fetch starts at once and _sideKey is cleared so the side panel builds on the first
        /// refresh.
        /// </summary>
        private void BuildMapView()
        {
            if (_camX < 0) CenterOnCity();
            var map = UI.Place(UI.Rect("Map", _view), 0.02f, 0.08f, 0.62f, 0.86f);
            _mapImg = new Image[MapCols, MapRows];
            _mapIcon = new Image[MapCols, MapRows];
            _mapText = new Text[MapCols, MapRows];
            for (int col = 0; col < MapCols; col++)
            {
                for (int row = 0; row < MapRows; row++)
                {
                    int cc = col, rr = row;
                    var cell = UI.Button(map, "", () => SelectMapCell(cc, rr), Color.white, size: 13);
                    UI.Place(cell.GetComponent<RectTransform>(), col / (float)MapCols, 1f - (row + 1) / (float)MapRows,
                        (col + 1) / (float)MapCols, 1f - row / (float)MapRows, 1f);
                    var img = cell.GetComponent<Image>();
                    img.type = Image.Type.Simple;
                    _mapImg[col, row] = img;
                    _mapIcon[col, row] = UI.Icon(cell.transform, null);
                    UI.Place(_mapIcon[col, row].rectTransform, 0.08f, 0.26f, 0.92f, 0.98f);
                    _mapText[col, row] = cell.GetComponentInChildren<Text>();
                    UI.Place(_mapText[col, row].rectTransform, 0f, 0f, 1f, 0.36f);
                    _mapText[col, row].color = new Color(0.12f, 0.18f, 0.3f);
                }
            }
            _mapSide = UI.Place(UI.Panel("MapSide", _view, PanelColor).rectTransform, 0.64f, 0.08f, 0.98f, 0.86f);
            UI.VList(_mapSide, 6f, 14);
            _sideKey = null;
            FetchWorld();
        }

        /// <summary>
        /// Moves the camera and the selection to the player's city; the return button uses this
        /// too.
        /// </summary>
        private void CenterOnCity()
        {
            _camX = _state.CityX;
            _camY = _state.CityY;
            _selMapX = _camX;
            _selMapY = _camY;
            _sideKey = null;
            _lastShownTick = 0;
        }

        /// <summary>
        /// Moves the camera by (dx, dy), clamped to 0..size-1 with the fetched world size, or the
        /// configured size before any fetch. The view can still reach past the edge, and RefreshMap
        /// draws those tiles as outside. Leaving the fetched box makes the next RefreshMap fetch
        /// again.
        /// </summary>
        private void Pan(int dx, int dy)
        {
            int size = _world != null ? _world.Size : WorldConfig.Size;
            _camX = Mathf.Clamp(_camX + dx, 0, size - 1);
            _camY = Mathf.Clamp(_camY + dy, 0, size - 1);
            _lastShownTick = 0;
        }

        /// <summary>
        /// Converts a grid cell to world coordinates: at camera (50, 50), column 0, row 0 is (44,
        /// 46).
        /// </summary>
        private void SelectMapCell(int col, int row)
        {
            _selMapX = _camX - MapCols / 2 + col;
            _selMapY = _camY - MapRows / 2 + row;
            _msgText.text = "";
            _lastShownTick = 0;
        }

        /// <summary>
        /// Refetches on its timer or when the view leaves the fetched box, then redraws every cell
        /// from _worldAt. Until a fetch completes, tiles outside the old box have no object and
        /// show as empty.
        /// </summary>
        private void RefreshMap()
        {
            if (Time.time >= _nextWorldFetch || !ViewFetched()) FetchWorld();
            var s = _state;
            int size = _world != null ? _world.Size : WorldConfig.Size;
            // With no march the target id is -1.
            int marchTarget = s.March != null ? s.March.TargetId : -1;
            for (int col = 0; col < MapCols; col++)
            {
                for (int row = 0; row < MapRows; row++)
                {
                    int x = _camX - MapCols / 2 + col;
                    int y = _camY - MapRows / 2 + row;
                    bool selected = x == _selMapX && y == _selMapY;
                    bool outside = x < 0 || y < 0 || x >= size || y >= size;
                    var obj = outside ? null : ObjAt(x, y);
                    var bg = _mapImg[col, row];
                    var icon = _mapIcon[col, row];
                    // Outside tiles use the ice sprite; inside, the two snow sprites alternate by
                    // (x + y) parity. Flat colours apply only when a sprite is missing, the
                    // player's own city is tinted gold, and the selected tile is blended 45%
                    // toward blue.
                    bg.sprite = outside ? Art.Ice : ((x + y) % 2 == 0 ? Art.Snow : Art.SnowAlt);
                    var color = bg.sprite == null ? (outside ? OutsideTile : EmptyTile) : Color.white;
                    if (obj != null && obj.Kind == TileKind.City && obj.X == s.CityX && obj.Y == s.CityY)
                        color = new Color(1f, 0.82f, 0.45f);
                    if (selected) color = Color.Lerp(color, new Color(0.4f, 0.7f, 1f), 0.45f);
                    bg.color = color;
                    icon.sprite = obj == null ? null : TileSprite(obj);
                    icon.enabled = icon.sprite != null;
                    // Monsters at most one level above the highest defeated are drawn dark red;
                    // higher ones are greyed and semi-transparent, matching the warning in
                    // DescribeTile.
                    icon.color = obj != null && obj.Kind == TileKind.Monster
                        ? (obj.Level <= s.HighestMonster + 1 ? new Color(0.65f, 0.15f, 0.15f) : new Color(0.35f, 0.3f, 0.32f, 0.7f))
                        : Color.white;
                    string text = obj == null ? "" : TileText(obj, s);
                    // The current march target gets a ring marker before its label.
                    if (obj != null && obj.Id == marchTarget) text = "<color=#d08000>◎</color>" + text;
                    _mapText[col, row].text = text;
                }
            }
            RefreshMapSide();
        }

        /// <summary>
        /// Sprite by kind: the city sprite, a monster sprite chosen by its level's troop type, and
        /// anything else as a resource tile.
        /// </summary>
        private static Sprite TileSprite(WorldObject o)
        {
            switch (o.Kind)
            {
                case TileKind.City: return Art.City;
                case TileKind.Monster: return Art.Monster(TroopConfig.MonsterType(o.Level));
                default: return Art.ResourceTile(o.Res);
            }
        }

        /// <summary>
        /// Short cell label: alliance tag plus the own-city marker for the player's city, or the
        /// tag and at most four characters of the owner's name; monsters show their level,
        /// resources their name and level.
        /// </summary>
        private static string TileText(WorldObject o, PlayerState s)
        {
            switch (o.Kind)
            {
                case TileKind.City:
                    string tag = o.AllianceTag != null ? "[" + o.AllianceTag + "]" : "";
                    if (o.X == s.CityX && o.Y == s.CityY) return tag + "我";
                    string owner = o.OwnerName ?? "";
                    return tag + (owner.Length > 4 ? owner.Substring(0, 4) : owner);
                case TileKind.Monster:
                    return "Lv." + o.Level;
                default:
                    return WorldConfig.ResName(o.Res) + o.Level;
            }
        }

        /// <summary>
        /// Rebuilds the side panel only when the selected coordinate or the object's id changes;
        /// coordinates, description, distance, march time, power or carry load and march status are
        /// rewritten every second. A tile is sendable when it holds an object other than the
        /// player's own city.
        /// </summary>
        private void RefreshMapSide()
        {
            var s = _state;
            var obj = ObjAt(_selMapX, _selMapY);
            bool sendable = obj != null && (obj.Kind != TileKind.City || obj.X != s.CityX || obj.Y != s.CityY);
            string key = "map|" + _selMapX + "," + _selMapY + "|" + (obj == null ? 0 : obj.Id);
            if (key != _sideKey)
            {
                _sideKey = key;
                BuildMapSide(obj, sendable);
            }
            long now = Now();
            _mapCoord.text = "视野中心 (" + _camX + "," + _camY + ")    我的城 (" + s.CityX + "," + s.CityY + ")";
            string info = DescribeTile(obj, s);
            if (sendable)
            {
                var troops = SendTroops();
                double dist = WorldConfig.Distance(s.CityX, s.CityY, obj.X, obj.Y);
                info += "\n距离 " + dist.ToString("0.0") + " 格，单程 " + Clock(ArmyLogic.MarchTime(s, dist));
                // Monsters and cities show the fighting power of the troops to send; resource
                // tiles show carry load, troops times LoadPerTroop.
                if (obj.Kind != TileKind.Resource)
                    info += "\n派出战力 " + Num(ArmyLogic.ArmyPower(s, troops, obj.Kind == TileKind.Monster));
                else
                    info += "\n派出负重 " + Num(PvpLogic.Sum(troops) * WorldConfig.LoadPerTroop);
            }
            info += "\n\n" + MarchText(s, now);
            _mapInfo.text = info;
        }

        /// <summary>
        /// Builds the navigation row and info labels; for sendable targets it adds one count field
        /// per troop type, pre-filled with the troops at home, and buttons to fill all, to send,
        /// and, for non-resource targets, to start a rally. The info label is taller when no send
        /// controls follow.
        /// </summary>
        private void BuildMapSide(WorldObject o, bool sendable)
        {
            UI.Clear(_mapSide);
            var nav = UI.Row(_mapSide, 40f);
            string[] arrows = { "◀", "▲", "▼", "▶" };
            // Arrow order is left, up, down, right; up is negative y because row 0 is drawn at the
            // top.
            int[,] steps = { { -PanStep, 0 }, { 0, -PanStep }, { 0, PanStep }, { PanStep, 0 } };
            for (int i = 0; i < 4; i++)
            {
                int dx = steps[i, 0], dy = steps[i, 1];
                UI.Place(UI.Button(nav, arrows[i], () => Pan(dx, dy), Gray, size: 20).GetComponent<RectTransform>(),
                    i * 0.16f, 0f, i * 0.16f + 0.15f, 1f, 1f);
            }
            UI.Place(UI.Button(nav, "回城", CenterOnCity, new Color(0.85f, 0.62f, 0.15f), size: 20).GetComponent<RectTransform>(),
                0.66f, 0f, 1f, 1f, 1f);
            _mapCoord = UI.Height(UI.Label(_mapSide, "", 16), 22f);
            _mapInfo = UI.Height(UI.Label(_mapSide, "", 18), sendable ? 240f : 380f);
            _sendInput = null;
            if (!sendable) return;

            const int types = TroopConfig.TypeCount;
            _sendInput = new InputField[types];
            var names = UI.Row(_mapSide, 22f);
            var inputs = UI.Row(_mapSide, 40f);
            for (int i = 0; i < types; i++)
            {
                var type = (TroopType)i;
                float x0 = (float)i / types;
                float x1 = (float)(i + 1) / types;
                UI.Place(UI.Label(names, TroopConfig.Name(type) + " " + TroopConfig.TypeTotal(_state.Troops, type), 16,
                    alignment: TextAnchor.MiddleCenter).rectTransform, x0, 0f, x1, 1f);
                _sendInput[i] = UI.Input(inputs, "0");
                _sendInput[i].contentType = InputField.ContentType.IntegerNumber;
                _sendInput[i].text = TroopConfig.TypeTotal(_state.Troops, type).ToString();
                UI.Place(_sendInput[i].GetComponent<RectTransform>(), x0, 0f, x1, 1f, 3f);
            }

            var buttons = UI.Row(_mapSide, 48f);
            // Rallies are offered for monsters and cities, not resources, and the other buttons
            // narrow to make room.
            bool canRally = o.Kind != TileKind.Resource;
            UI.Place(UI.Button(buttons, "全部", () =>
            {
                for (int i = 0; i < types; i++)
                    _sendInput[i].text = TroopConfig.TypeTotal(_state.Troops, (TroopType)i).ToString();
            }, Gray, size: 20).GetComponent<RectTransform>(), 0f, 0f, canRally ? 0.22f : 0.3f, 1f, 2f);

            bool gather = o.Kind == TileKind.Resource;
            var action = gather ? ActionType.Gather : o.Kind == TileKind.City ? ActionType.AttackCity : ActionType.Attack;
            int id = o.Id;
            UI.Place(UI.Button(buttons, gather ? "去采集" : o.Kind == TileKind.City ? "进攻城池" : "去攻打", () =>
            {
                DoAction(new ActionRequest { Type = action, TargetId = id, Troops = SendTroops() });
                // Zeroing the timer makes the next RefreshMap start a world fetch.
                _nextWorldFetch = 0f;
            }, gather ? new Color(0.3f, 0.6f, 0.35f) : new Color(0.75f, 0.35f, 0.25f), size: 20).GetComponent<RectTransform>(),
                canRally ? 0.24f : 0.32f, 0f, canRally ? 0.6f : 1f, 1f, 2f);
            if (canRally)
            {
                UI.Place(UI.Button(buttons, "发起集结", () =>
                {
                    AllianceDo(new AllianceAction { Type = AllianceActionType.StartRally, TargetId = id, Troops = SendTroops() });
                    _nextWorldFetch = 0f;
                }, new Color(0.6f, 0.3f, 0.55f), size: 20).GetComponent<RectTransform>(), 0.62f, 0f, 1f, 1f, 2f);
            }
        }

        /// <summary>
        /// Reads the send fields, counting missing or invalid values as 0, and passes them with the
        /// current troops to TroopConfig.PickHighest, the same path as RallyTroops.
        /// </summary>
        private int[] SendTroops()
        {
            var want = new int[TroopConfig.TypeCount];
            if (_sendInput != null)
                for (int i = 0; i < want.Length; i++) want[i] = ParseInt(_sendInput[i].text);
            return TroopConfig.PickHighest(_state.Troops, want);
        }

        /// <summary>
        /// Describes a tile for the side panel: empty land; the own city; another player's city
        /// with alliance and protection notes for both sides; a monster's squad, counter type, loot
        /// and unlock warning; or a resource node with its remaining amount.
        /// </summary>
        private static string DescribeTile(WorldObject o, PlayerState s)
        {
            if (o == null) return "空地";
            switch (o.Kind)
            {
                case TileKind.City:
                    if (o.X == s.CityX && o.Y == s.CityY) return "我的城\n火炉 Lv." + o.FurnaceLevel;
                    return "玩家「" + o.OwnerName + "」的城\n火炉 Lv." + o.FurnaceLevel
                        + (o.AllianceTag != null ? "\n联盟 [" + o.AllianceTag + "]" : "\n没有联盟")
                        + (PvpConfig.Protected(o.FurnaceLevel) ? "\n<color=#80c8ff>新手保护中（火炉 3 级以下）</color>" : "")
                        + (PvpConfig.Protected(GameLogic.FurnaceLevel(s)) ? "\n<color=#ff8080>你的火炉 3 级后才能进攻玩家</color>" : "")
                        + "\n<size=16>赢了能抢走对方 20% 的资源（有保护量），留在城里的兵会防守</size>";
                case TileKind.Monster:
                    var squad = TroopConfig.Monster(o.Level);
                    var type = TroopConfig.MonsterType(o.Level);
                    var loot = TroopConfig.Loot(o.Level);
                    // The counter type is the one two steps after the monster's, wrapping around:
                    // with three types, type 0 is countered by type 2 and type 1 by type 0.
                    string text = "Lv." + o.Level + " " + squad.Name + "（" + TroopConfig.Name(type) + "型）\n数量 " + squad.Count
                        + "  战力 " + Num(TroopConfig.Power(squad))
                        + "\n克制它的：" + TroopConfig.Name((TroopType)(((int)type + 2) % TroopConfig.TypeCount))
                        + "\n战利品：食物 " + loot.Food + " 木材 " + loot.Wood + " 煤炭 " + loot.Coal + " 钢铁 " + loot.Iron
                        + " 经验 " + TroopConfig.LootXp(o.Level);
                    // Level HighestMonster + 1 is the highest attackable; above it a red note
                    // names that level.
                    if (o.Level > s.HighestMonster + 1)
                        text += "\n<color=#ff8080>要先打败 " + (s.HighestMonster + 1) + " 级野怪</color>";
                    return text;
                default:
                    return "Lv." + o.Level + " " + WorldConfig.ResName(o.Res) + "矿\n剩余 " + Num(o.Amount)
                        + "\n<size=16>每个兵背 10，采集速度随兵数增加</size>";
            }
        }

        // ====== 社交标签 ======

        private async void FetchRanking()
        {
            // One leaderboard fetch at a time for the current _rankType; the next deadline is set
            // before awaiting, and a reply with data forces a redraw.
            if (_fetchingRank) return;
            _fetchingRank = true;
            _nextRankFetch = Time.time + RankRefreshSeconds;
            var r = await _api.GetLeaderboard(_rankType);
            _fetchingRank = false;
            if (r.Unauthorized) { Logout(); return; }
            if (r.Data != null) { _ranking = r.Data; _lastShownTick = 0; }
        }

        private async void FetchWorldChat()
        {
            // One world chat fetch at a time on its own timer; a reply with data replaces the
            // message list and forces a redraw.
            if (_fetchingWorldChat) return;
            _fetchingWorldChat = true;
            _nextWorldChatFetch = Time.time + WorldChatRefreshSeconds;
            var r = await _api.GetWorldChat();
            _fetchingWorldChat = false;
            if (r.Unauthorized) { Logout(); return; }
            if (r.Data != null) { _worldChat = r.Data; _lastShownTick = 0; }
        }

        /// <summary>
        /// Posts world chat with its own in-flight flag rather than _busy, so chatting does not
        /// block game actions. Unlike alliance chat, the field is cleared only when the server
        /// accepts the message; the reply's chat list replaces _worldChat either way.
        /// </summary>
        private async void SendWorldChat()
        {
            string text = _worldChatInput.text;
            if (string.IsNullOrWhiteSpace(text) || _sendingWorldChat) return;
            _sendingWorldChat = true;
            var r = await _api.PostWorldChat(text);
            _sendingWorldChat = false;
            if (r.Data == null) { _msgText.text = r.NetworkError ? "连不上服务器" : "出错了 (" + r.Status + ")"; return; }
            _worldChat = r.Data;
            if (r.Data.Ok)
            {
                _worldChatInput.text = "";
                _msgText.text = "";
            }
            else _msgText.text = r.Data.Error;
            _worldChatInput.ActivateInputField();
            _lastShownTick = 0;
        }

        private void BuildSocialView()
        {
            // Left: a button per RankType that switches the board, then the rank list and the
            // player's own rank line. Right: world chat with its input row. Both feeds are
            // requested as soon as the view is built.
            var rank = UI.Place(UI.Panel("Ranking", _view, PanelColor).rectTransform, 0.02f, 0.08f, 0.5f, 0.86f);
            UI.VList(rank, 6f, 14);
            UI.Height(UI.Label(rank, "排行榜", 26), 36f);
            var tabs = UI.Row(rank, 38f);
            var types = (RankType[])Enum.GetValues(typeof(RankType));
            _rankTabs = new Image[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                var type = types[i];
                var button = UI.Button(tabs, RankConfig.Name(type), () =>
                {
                    // Switching clears the shown board and its key, then fetches the chosen type.
                    _rankType = type;
                    _ranking = null;
                    _rankKey = null;
                    FetchRanking();
                }, Gray, size: 16);
                UI.Place(button.GetComponent<RectTransform>(), (float)i / types.Length, 0f, (float)(i + 1) / types.Length, 1f, 2f);
                _rankTabs[i] = button.GetComponent<Image>();
            }
            _rankBox = UI.Rect("Ranks", rank);
            UI.VList(_rankBox, 2f, 0);
            _myRankText = UI.Height(UI.Label(rank, "", 18), 30f);

            var chat = UI.Place(UI.Panel("WorldChat", _view, PanelColor).rectTransform, 0.52f, 0.08f, 0.98f, 0.86f);
            UI.VList(chat, 6f, 14);
            UI.Height(UI.Label(chat, "世界聊天  <size=15><color=#aaaaaa>所有玩家都能看到</color></size>", 24), 36f);
            _worldChatText = UI.Height(UI.Label(chat, "", 17), 400f);
            _worldChatText.verticalOverflow = VerticalWrapMode.Truncate;
            _worldChatText.alignment = TextAnchor.LowerLeft;
            var inputRow = UI.Row(chat, 46f);
            _worldChatInput = UI.Input(inputRow, "对所有人说点什么…");
            _worldChatInput.characterLimit = 200;
            UI.Place(_worldChatInput.GetComponent<RectTransform>(), 0f, 0f, 0.77f, 1f, 2f);
            _worldChatInput.onEndEdit.AddListener(_ =>
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) SendWorldChat();
            });
            UI.Place(UI.Button(inputRow, "发送", SendWorldChat, new Color(0.25f, 0.45f, 0.7f), size: 20)
                .GetComponent<RectTransform>(), 0.79f, 0f, 1f, 1f, 2f);

            _rankKey = null;
            FetchRanking();
            FetchWorldChat();
        }

        /// <summary>
        /// Refetches on timers, highlights the tab at index (int)_rankType, and rewrites chat every
        /// second. The board is rebuilt only for a reply of the selected type and only when an
        /// entry's uid, value or tag changed.
        /// </summary>
        private void RefreshSocial()
        {
            if (Time.time >= _nextRankFetch) FetchRanking();
            if (Time.time >= _nextWorldChatFetch) FetchWorldChat();
            for (int i = 0; i < _rankTabs.Length; i++)
                _rankTabs[i].color = i == (int)_rankType ? new Color(0.35f, 0.55f, 0.8f) : Gray;

            if (_worldChat != null)
            {
                var sb = new StringBuilder();
                for (int i = Math.Max(0, _worldChat.Messages.Count - ShownWorldChat); i < _worldChat.Messages.Count; i++)
                {
                    var m = _worldChat.Messages[i];
                    string time = DateTimeOffset.FromUnixTimeSeconds(m.Time).ToLocalTime().ToString("HH:mm");
                    string who = m.Uid == _worldChat.MyUid ? "<color=#ffd060>" + m.Name + "</color>" : "<color=#9fc8ff>" + m.Name + "</color>";
                    sb.Append("<color=#888888>").Append(time).Append("</color> ").Append(who).Append("：").Append(m.Text).Append('\n');
                }
                _worldChatText.text = _worldChat.Messages.Count == 0 ? "<color=#aaaaaa>还没有人说话，来说第一句吧</color>" : sb.ToString();
            }

            if (_ranking == null || _ranking.Type != _rankType) return;
            var key = new StringBuilder();
            foreach (var e in _ranking.Entries) key.Append(e.Uid).Append(':').Append(e.Value).Append(':').Append(e.Tag).Append(';');
            if (key.ToString() == _rankKey) return;
            _rankKey = key.ToString();

            UI.Clear(_rankBox);
            if (_ranking.Entries.Count == 0)
                UI.Height(UI.Label(_rankBox, "<color=#aaaaaa>还没有数据</color>", 18), 26f);
            for (int i = 0; i < _ranking.Entries.Count && i < ShownRanks; i++)
            {
                var e = _ranking.Entries[i];
                // The player's row is found by matching its rank to MyRank; the top three use a
                // lighter gold.
                bool isMe = e.Rank == _ranking.MyRank;
                var row = UI.Row(_rankBox, 26f);
                string color = isMe ? "#ffd060" : e.Rank <= 3 ? "#ffe9b0" : "#ffffff";
                UI.Place(UI.Label(row, "<color=" + color + ">" + e.Rank + "</color>", 18, alignment: TextAnchor.MiddleCenter).rectTransform,
                    0f, 0f, 0.1f, 1f);
                UI.Place(UI.Label(row, "<color=" + color + ">" + (e.Tag != null ? "[" + e.Tag + "]" : "") + e.Name + "</color>", 18).rectTransform,
                    0.12f, 0f, 0.7f, 1f);
                UI.Place(UI.Label(row, "<color=" + color + ">" + Num(e.Value) + "</color>", 18, alignment: TextAnchor.MiddleRight).rectTransform,
                    0.7f, 0f, 0.98f, 1f);
            }
            // A MyRank of 0 or less means the player has no rank yet.
            _myRankText.text = _ranking.MyRank > 0
                ? "我的排名：第 " + _ranking.MyRank + " 名 / " + _ranking.Players + " 人    " + RankConfig.Name(_rankType) + " " + Num(_ranking.MyValue)
                : "<color=#aaaaaa>还没有排名</color>";
        }

        // ====== 任务标签 ======

        private void BuildTasksView()
        {
            var main = UI.Place(UI.Panel("MainTasks", _view, PanelColor).rectTransform, 0.02f, 0.08f, 0.5f, 0.86f);
            UI.VList(main, 8f, 16);
            _mainBox = UI.Rect("Main", main);
            UI.VList(_mainBox, 8f, 0);

            var daily = UI.Place(UI.Panel("DailyTasks", _view, PanelColor).rectTransform, 0.52f, 0.08f, 0.98f, 0.86f);
            UI.VList(daily, 6f, 16);
            UI.Height(UI.Label(daily, "每日任务", 28), 40f);
            _resetText = UI.Height(UI.Label(daily, "", 16), 22f);
            _dailyBox = UI.Rect("Daily", daily);
            UI.VList(_dailyBox, 6f, 0);
        }

        /// <summary>
        /// Shows the countdown to the daily reset and rebuilds both task panels when the main task
        /// index or its progress, any daily progress or claim, or the all-daily bonus claim
        /// changes.
        /// </summary>
        private void RefreshTasks()
        {
            var s = _state;
            long now = Now();
            // Seconds left in the current UTC day: if DaySeconds is 86400 and now % 86400 is
            // 82800, 3600 remain and Clock shows "1:00:00".
            long toReset = TaskConfig.DaySeconds - now % TaskConfig.DaySeconds;
            _resetText.text = "<color=#aaaaaa>" + Clock(toReset) + " 后重置（每天 UTC 0 点）</color>";
            var main = TaskLogic.CurrentMain(s);
            var key = new StringBuilder("tasks|").Append(s.MainTask).Append(':').Append(main != null ? main.Progress(s) : 0L).Append('|');
            foreach (var t in TaskConfig.DailyTasks)
                key.Append(TaskLogic.DailyProgress(s, t, now)).Append(TaskLogic.DailyClaimed(s, t.Id, now) ? "c" : "").Append(';');
            key.Append(TaskLogic.DailyClaimed(s, TaskConfig.AllDailyBonusId, now));
            if (key.ToString() == _sideKey) return;
            _sideKey = key.ToString();

            UI.Clear(_mainBox);
            int total = TaskConfig.MainTasks.Length;
            // The counter is capped at the total, so once the main line is finished it shows total
            // / total.
            UI.Height(UI.Label(_mainBox, "主线任务  <size=18>" + Math.Min(s.MainTask + 1, total) + " / " + total + "</size>", 28), 40f);
            if (main == null)
                UI.Height(UI.Label(_mainBox, "主线任务已全部完成！", 24), 40f);
            else
            {
                // Progress is capped at the target for display; the claim button turns green once
                // it reaches it.
                long progress = Math.Min(main.Progress(s), main.Target);
                bool done = progress >= main.Target;
                var head = UI.Row(_mainBox, 52f);
                UI.Place(UI.Icon(head, Art.Icon("award"), new Color(1f, 0.84f, 0.4f)).rectTransform, 0f, 0.08f, 0.1f, 0.92f);
                UI.Place(UI.Label(head, main.Name, 30).rectTransform, 0.12f, 0f, 1f, 1f);
                UI.Height(UI.Label(_mainBox, "进度 " + progress + " / " + main.Target, 22), 30f);
                UI.Height(UI.Label(_mainBox, "奖励：" + TaskConfig.RewardText(main), 20), 30f);
                UI.Height(UI.Button(_mainBox, done ? "领取奖励" : "未完成",
                    () => DoAction(new ActionRequest { Type = ActionType.ClaimMainTask }),
                    done ? ClaimColor : Gray, size: 24), 56f);
                var upcoming = new StringBuilder();
                // Lists up to ShownUpcoming tasks after the current one without running past the
                // end of the list.
                for (int i = s.MainTask + 1; i < total && i <= s.MainTask + ShownUpcoming; i++)
                    upcoming.Append("· ").Append(TaskConfig.MainTasks[i].Name).Append('\n');
                if (upcoming.Length > 0)
                    UI.Height(UI.Label(_mainBox, "<color=#aaaaaa>接下来：\n" + upcoming + "</color>", 18), 100f);
            }

            UI.Clear(_dailyBox);
            // The daily rows are followed by the bonus row, which uses the same DailyRow layout.
            foreach (var t in TaskConfig.DailyTasks) DailyRow(s, t, now);
            DailyRow(s, TaskConfig.AllDailyBonus, now);
        }

        /// <summary>
        /// One daily row: icon (award for the bonus, otherwise by stat, faded once claimed), capped
        /// progress with reward, and a button reading claimed, claim or not done, green only when
        /// done and not yet claimed.
        /// </summary>
        private void DailyRow(PlayerState s, TaskDef task, long now)
        {
            long progress = Math.Min(TaskLogic.DailyProgress(s, task, now), task.Target);
            bool claimed = TaskLogic.DailyClaimed(s, task.Id, now);
            bool done = progress >= task.Target;
            int id = task.Id;
            var row = UI.Row(_dailyBox, 50f);
            var icon = task.Id == TaskConfig.AllDailyBonusId ? Art.Icon("award") : Art.Stat(task.Stat);
            UI.Place(UI.Icon(row, icon, claimed ? new Color(1f, 1f, 1f, 0.35f) : Color.white).rectTransform, 0f, 0.15f, 0.08f, 0.85f);
            UI.Place(UI.Label(row, task.Name + "  <size=16>" + progress + "/" + task.Target + "</size>\n<size=15><color=#aaaaaa>"
                + TaskConfig.RewardText(task) + "</color></size>", 18).rectTransform, 0.1f, 0f, 0.74f, 1f);
            string label = claimed ? "已领取" : done ? "领取" : "未完成";
            UI.Place(UI.Button(row, label,
                () => DoAction(new ActionRequest { Type = ActionType.ClaimDailyTask, TaskId = id }),
                done && !claimed ? ClaimColor : Gray, size: 18).GetComponent<RectTransform>(), 0.76f, 0.08f, 1f, 0.92f);
        }

        // ====== 科技标签 ======

        private void BuildTechView()
        {
            // List panel with research status on the left and detail panel on the right;
            // RefreshTech fills both.
            var list = UI.Place(UI.Panel("TechList", _view, PanelColor).rectTransform, 0.02f, 0.08f, 0.5f, 0.86f);
            UI.VList(list, 6f, 14);
            UI.Height(UI.Label(list, "科技研究", 28), 40f);
            _researchStatus = UI.Height(UI.Label(list, "", 18), 28f);
            _techList = UI.Rect("List", list);
            UI.VList(_techList, 6f, 0);
            _techDetail = UI.Place(UI.Panel("TechDetail", _view, PanelColor).rectTransform, 0.52f, 0.08f, 0.98f, 0.86f);
            UI.VList(_techDetail, 10f, 16);
        }

        /// <summary>
        /// Updates the research status every second and rebuilds list and detail when the
        /// selection, academy level, running research, any tech level or the affordability of the
        /// selected tech's next level changes. A null TechLevels counts as empty in the key.
        /// </summary>
        private void RefreshTech()
        {
            var s = _state;
            var academy = TechLogic.Academy(s);
            if (s.Research != null)
                _researchStatus.text = "<color=#ffd060>研究中：" + TechConfig.Def(s.Research.Tech).Name + " → Lv."
                    + (TechLogic.Level(s, s.Research.Tech) + 1) + "，剩余 " + Clock(s.Research.FinishAt - Now()) + "</color>";
            else
                _researchStatus.text = academy == null
                    ? "<color=#aaaaaa>先在营地建造研究所（火炉 2 级解锁）</color>"
                    : "研究所 Lv." + academy.Level + " · 空闲";

            string key = "tech|" + (int)_selTech + "|" + (academy == null ? 0 : academy.Level) + "|"
                + (s.Research == null ? -1 : (int)s.Research.Tech) + "|" + string.Join(",", s.TechLevels ?? new int[0]) + "|"
                + GameLogic.CanAfford(s, TechConfig.CostFor(_selTech, TechLogic.Level(s, _selTech) + 1));
            if (key == _sideKey) return;
            _sideKey = key;

            UI.Clear(_techList);
            foreach (var def in TechConfig.All)
            {
                var type = def.Type;
                int level = TechLogic.Level(s, type);
                var color = type == _selTech ? new Color(0.35f, 0.55f, 0.8f) : new Color(0.22f, 0.32f, 0.45f);
                string text = def.Name + "  Lv." + level + "/10    <size=16>" + (level > 0 ? TechConfig.EffectText(type, level) : "未研究") + "</size>";
                if (s.Research != null && s.Research.Tech == type) text += "  <color=#ffd060>研究中</color>";
                // Selecting a tech resets the key and tick so the detail panel rebuilds on the
                // next frame.
                var button = UI.Button(_techList, text, () => { _selTech = type; _sideKey = null; _lastShownTick = 0; }, color, size: 20);
                UI.Height(button, 48f);
                UI.ButtonIcon(button, Art.Tech(type), 0.08f);
            }

            UI.Clear(_techDetail);
            var sel = TechConfig.Def(_selTech);
            int current = TechLogic.Level(s, _selTech);
            var head = UI.Row(_techDetail, 52f);
            UI.Place(UI.Icon(head, Art.Tech(_selTech)).rectTransform, 0f, 0.05f, 0.12f, 0.95f);
            UI.Place(UI.Label(head, sel.Name + "  Lv." + current, 32).rectTransform, 0.14f, 0f, 1f, 1f);
            UI.Height(UI.Label(_techDetail, "当前：" + (current > 0 ? TechConfig.EffectText(_selTech, current) : "无"), 22), 32f);
            // At MaxLevel only the current effect and a max-level notice are shown.
            if (current >= TechConfig.MaxLevel)
            {
                UI.Height(UI.Label(_techDetail, "已满级", 22), 32f);
                return;
            }
            int next = current + 1;
            UI.Height(UI.Label(_techDetail, "下一级：" + TechConfig.EffectText(_selTech, next), 22), 32f);
            // Research time uses academy level 1 when there is no academy, so a duration is still
            // shown.
            UI.Height(UI.Label(_techDetail, "费用：" + CostText(s, TechConfig.CostFor(_selTech, next))
                + "\n用时 " + Clock(TechConfig.Seconds(next, academy == null ? 1 : academy.Level)), 20), 60f);
            string why = TechLogic.CheckResearch(s, _selTech);
            var tech = _selTech;
            UI.Height(UI.Button(_techDetail, why == null ? "研究" : "研究（" + why + "）",
                () => DoAction(new ActionRequest { Type = ActionType.Research, TechId = tech }),
                why == null ? new Color(0.3f, 0.6f, 0.35f) : Gray, size: 22), 56f);
            UI.Height(UI.Label(_techDetail, "<size=16>科技等级上限 = 研究所等级。军事科技对打野怪、进攻和防守都有效。</size>", 16), 44f);
        }

        /// <summary>
        /// Tab identifiers; ShowTab and Update both dispatch on them, with Explore reached by the
        /// final else branch in each.
        /// </summary>
        private enum Tab
        {
            Camp,
            Heroes,
            Explore,
            Army,
            Map,
            Alliance,
            Tasks,
            Tech,
            Social,
        }
    }
}
