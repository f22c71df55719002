/*
 * Sends JSON requests to the game server and returns each reply's HTTP status and parsed body as
 * an awaitable task, and maps game enums and ids to cached sprites. Each endpoint method builds a
 * path and an optional body object and hands them to Send. Send attaches the bearer Token when one
 * is set, completes a TaskCompletionSource from UnityWebRequest's completion callback, then
 * disposes the request. BaseUrl and Token are mutable fields read at the start of every Send, so
 * changes affect only requests issued afterwards. Art loads sprites from Resources under "Art/"
 * once per path and memoizes them.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using MyGame.Shared;

namespace MyGame.Client
{
    /// <summary>
    /// Status stays 0 only when Send sees a ConnectionError, which is why NetworkError tests for
    /// zero; Data is filled only on a successful response whose body parses as T.
    /// </summary>
    public class ApiResult<T> { public T Data; public long Status; public bool Unauthorized => Status == 401; public bool NetworkError => Status == 0; }

    /// <summary>Thin REST wrapper using Unity's UnityWebRequest.</summary>
    public class Api
    {
        // Set BaseUrl at runtime to point at a different server.
        public const string DefaultUrl = "https://game-server.example";
        public string BaseUrl = DefaultUrl;
        /// <summary>
        /// When null or empty, Send adds no Authorization header.
        /// </summary>
        public string Token;

        /// <summary>
        /// Register and Login post the same AuthRequest shape; Login leaves InviteCode unset.
        /// </summary>
        public Task<ApiResult<AuthResponse>> Register(string user, string pass, string invite) => Send<AuthResponse>("POST", "/api/register", new AuthRequest { Username = user, Password = pass, InviteCode = invite });
        public Task<ApiResult<AuthResponse>> Login(string user, string pass) => Send<AuthResponse>("POST", "/api/login", new AuthRequest { Username = user, Password = pass });
        public Task<ApiResult<StateResponse>> GetState() => Send<StateResponse>("GET", "/api/state", null);
        /// <summary>
        /// The four coordinates are ints, so they go into the query string without escaping.
        /// </summary>
        public Task<ApiResult<WorldResponse>> GetWorld(int x0, int y0, int x1, int y1) => Send<WorldResponse>("GET", $"/api/world?x0={x0}&y0={y0}&x1={x1}&y1={y1}", null);
        /// <summary>
        /// The enum is sent as its numeric value rather than its name.
        /// </summary>
        public Task<ApiResult<LeaderboardResponse>> GetLeaderboard(RankType type) => Send<LeaderboardResponse>("GET", $"/api/leaderboard?type={(int)type}", null);
        public Task<ApiResult<WorldChatResponse>> GetWorldChat() => Send<WorldChatResponse>("GET", "/api/chat/world", null);
        public Task<ApiResult<WorldChatResponse>> PostWorldChat(string text) => Send<WorldChatResponse>("POST", "/api/chat/world", new ChatRequest { Text = text });
        public Task<ApiResult<AllianceResponse>> GetAlliance() => Send<AllianceResponse>("GET", "/api/alliance", null);
        public Task<ApiResult<AllianceResponse>> AllianceAct(AllianceAction a) => Send<AllianceResponse>("POST", "/api/alliance/act", a);
        public Task<ApiResult<StateResponse>> Act(ActionRequest a) => Send<StateResponse>("POST", "/api/action", a);

        private Task<ApiResult<T>> Send<T>(string method, string path, object body)
        {
            // BaseUrl and path are joined with no separator, so a BaseUrl ending in a slash would
            // produce a double slash before "api".
            var req = new UnityWebRequest(BaseUrl + path, method);
            // This constructor attaches no handlers, and the buffer is what makes
            // downloadHandler.text readable in the callback.
            req.downloadHandler = new DownloadHandlerBuffer();
            // GET calls pass null, so they carry neither an upload body nor a Content-Type header.
            if (body != null)
            {
                req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
                req.SetRequestHeader("Content-Type", "application/json");
            }
            if (!string.IsNullOrEmpty(Token)) req.SetRequestHeader("Authorization", "Bearer " + Token);

            var tcs = new TaskCompletionSource<ApiResult<T>>();
            // The returned task finishes only when Unity raises completed, so awaiting code
            // resumes after the whole response has arrived.
            req.SendWebRequest().completed += _ =>
            {
                var r = new ApiResult<T>();
                // On a connection error Status is left at 0, which makes NetworkError true.
                if (req.result != UnityWebRequest.Result.ConnectionError)
                {
                    r.Status = req.responseCode;
                    // HTTP error replies such as 401 keep their status code but leave Data at its
                    // default, so callers should check Status before Data.
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        // A body that fails to parse is ignored, giving a successful status with
                        // default Data.
                        try { r.Data = JsonConvert.DeserializeObject<T>(req.downloadHandler.text); }
                        catch (JsonException) { }
                    }
                }
                // The request is disposed before the result is published and is not touched after
                // this point.
                req.Dispose();
                tcs.SetResult(r);
            };
            return tcs.Task;
        }
    }

    /// <summary>Sprite lookup for the imported asset packs (Art/rts, Art/icons).</summary>
    public static class Art
    {
        /// <summary>
        /// Keys are the paths given to Get, without the "Art/" prefix. A failed lookup is cached as
        /// null, so a missing asset is not searched for again.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> Cache = new System.Collections.Generic.Dictionary<string, Sprite>();
        /// <summary>
        /// Resources.Load returns null when no sprite exists at the path, and that null is what
        /// callers receive.
        /// </summary>
        public static Sprite Get(string path) { if (!Cache.TryGetValue(path, out var s)) { s = Resources.Load<Sprite>("Art/" + path); Cache[path] = s; } return s; }

        public static Sprite Button => Get("ui/button");
        public static Sprite Panel => Get("ui/panel");
        public static Sprite Input => Get("ui/input");
        public static Sprite Dot => Get("ui/dot");
        public static Sprite Snow => Get("rts/medievalTile_29");
        public static Sprite SnowAlt => Get("rts/medievalTile_30");
        public static Sprite Ice => Get("rts/medievalTile_27");

        public static Sprite Icon(string name) => Get("icons/" + name);
        /// <summary>
        /// Building types without an entry here return null, so callers must handle a missing
        /// sprite.
        /// </summary>
        public static Sprite Building(BuildingType t) => t switch
        {
            BuildingType.Furnace => Get("rts/medievalStructure_19"),
            BuildingType.Shelter => Get("rts/medievalStructure_17"),
            BuildingType.CoalMine => Get("rts/medievalStructure_21"),
            BuildingType.Sawmill => Get("rts/medievalStructure_07"),
            BuildingType.HunterHut => Get("rts/medievalStructure_08"),
            BuildingType.IronMine => Get("rts/medievalStructure_05"),
            BuildingType.Infirmary => Get("rts/medievalStructure_02"),
            BuildingType.InfantryCamp => Get("rts/medievalStructure_16"),
            BuildingType.Academy => Get("rts/medievalStructure_10"),
            BuildingType.LancerCamp => Get("rts/medievalStructure_23"),
            BuildingType.MarksmanCamp => Get("rts/medievalStructure_04"),
            _ => null,
        };
        public static Sprite City => Get("rts/medievalStructure_06");
        /// <summary>
        /// Resource codes 1 to 3 have their own icons, and any other value, including 0, falls back
        /// to wheat. For example, Resource(2) gives the tokens_stack icon, and ResourceColor(2)
        /// gives the grey tint that goes with it.
        /// </summary>
        public static Sprite Resource(int r) => r switch { 1 => Icon("resource_lumber"), 2 => Icon("tokens_stack"), 3 => Icon("resource_iron"), _ => Icon("resource_wheat") };
        // per-resource tint so stacked icons stay distinguishable
        public static Color ResourceColor(int r) => r switch { 1 => new Color(0.85f, 0.6f, 0.35f), 2 => new Color(0.55f, 0.58f, 0.62f), 3 => new Color(0.7f, 0.82f, 0.95f), _ => new Color(0.98f, 0.82f, 0.35f) };
        /// <summary>
        /// Uses the same resource codes as Resource and ResourceColor, with the same fallback for
        /// unknown values.
        /// </summary>
        public static Sprite ResourceTile(int r) => r switch { 1 => Get("rts/medievalEnvironment_03"), 2 => Get("rts/medievalEnvironment_09"), 3 => Get("rts/medievalEnvironment_17"), _ => Get("rts/medievalEnvironment_19") };
        /// <summary>
        /// Only hero ids 1 to 6 have sprites; any other id returns null.
        /// </summary>
        public static Sprite Hero(int heroId) => heroId switch
        {
            1 => Get("rts/medievalUnit_15"),
            2 => Get("rts/medievalUnit_13"),
            3 => Get("rts/medievalUnit_23"),
            4 => Get("rts/medievalUnit_04"),
            5 => Get("rts/medievalUnit_21"),
            6 => Get("rts/medievalUnit_17"),
            _ => null,
        };
        /// <summary>
        /// Every troop type other than Lancer and Marksman uses the bear icon.
        /// </summary>
        public static Sprite Monster(TroopType t) => t switch { TroopType.Lancer => Icon("wolf-head"), TroopType.Marksman => Icon("gorilla"), _ => Icon("bear-head") };
        public static Sprite Tech(TechType t) => t switch
        {
            TechType.Production => Icon("resource_wheat"),
            TechType.BuildSpeed => Icon("structure_house"),
            TechType.TrainSpeed => Icon("hourglass"),
            TechType.GatherSpeed => Icon("resource_lumber"),
            TechType.TroopAttack => Icon("sword"),
            TechType.TroopDefense => Icon("shield"),
            TechType.TroopHealth => Icon("pawns"),
            TechType.MarchSpeed => Icon("flag_triangle"),
            _ => null,
        };
        public static Sprite Stat(StatType s) => s switch
        {
            StatType.Upgrades => Icon("structure_house"),
            StatType.MonstersKilled => Icon("sword"),
            StatType.Trained => Icon("bear-head"),
            StatType.Gathers => Icon("resource_lumber"),
            StatType.Challenges => Icon("flag_triangle"),
            StatType.IdleClaims => Icon("hourglass"),
            StatType.Recruits => Icon("crown_a"),
            _ => null,
        };
        /// <summary>
        /// The default branch covers every troop type other than Lancer and Marksman.
        /// </summary>
        public static Sprite Troop(TroopType t) => t switch { TroopType.Lancer => Get("rts/medievalUnit_21"), TroopType.Marksman => Get("rts/medievalUnit_20"), _ => Get("rts/medievalUnit_22") };
    }
}
