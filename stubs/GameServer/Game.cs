// Stand-in for the game's server: players, tokens and the world in memory; every rule is MyGame.Shared's.
using System.Threading.Channels;
using MyGame.Shared;

namespace MyGame.Server
{
    public class Account
    {
        public long Uid;
        public string Name;
        public string Password;
        public string Token;
        public PlayerState State;
        public int AllianceId;
        public long LastChat;
        public readonly List<ChannelWriter<string>> Push = new List<ChannelWriter<string>>();
    }

    public partial class Game : IDisposable
    {
        public readonly object Lock = new object();
        readonly Dictionary<long, Account> _players = new Dictionary<long, Account>();
        readonly List<WorldObject> _world = new List<WorldObject>();
        readonly Random _rng = new Random();
        readonly Timer _timer;
        int _nextObjectId = 1;

        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public Game()
        {
            var rng = new Random(20240101);
            for (int i = 0; i < WorldConfig.MonsterCount; i++)
            {
                var (x, y) = FreeTile(rng);
                _world.Add(new WorldObject { Id = _nextObjectId++, Kind = TileKind.Monster, X = x, Y = y, Level = WorldConfig.MonsterLevelAt(x, y, rng) });
            }
            for (int i = 0; i < WorldConfig.ResourceCount; i++)
            {
                var (x, y) = FreeTile(rng);
                int level = rng.Next(1, WorldConfig.MaxResourceLevel + 1);
                _world.Add(new WorldObject { Id = _nextObjectId++, Kind = TileKind.Resource, X = x, Y = y, Res = rng.Next(4), Level = level, Amount = WorldConfig.ResourceAmount(level) });
            }
            _timer = new Timer(_ => { lock (Lock) Resolve(Now()); }, null, 1000, 1000);
        }

        public void Dispose() => _timer.Dispose();

        (int, int) FreeTile(Random rng)
        {
            while (true)
            {
                int x = rng.Next(WorldConfig.Size), y = rng.Next(WorldConfig.Size);
                if (!_world.Exists(o => o.X == x && o.Y == y)) return (x, y);
            }
        }

        public Account ByToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            foreach (var a in _players.Values) if (a.Token == token) return a;
            return null;
        }

        static string NewToken() => Guid.NewGuid().ToString("N");

        public AuthResponse Register(AuthRequest r)
        {
            lock (Lock)
            {
                if (string.IsNullOrWhiteSpace(r.Username) || string.IsNullOrEmpty(r.Password)) return new AuthResponse { Error = "用户名和密码不能为空" };
                foreach (var a in _players.Values)
                    if (a.Name == r.Username.Trim()) return new AuthResponse { Error = "用户名已被占用" };
                long now = Now();
                var acc = new Account { Uid = _players.Count + 1, Name = r.Username.Trim(), Password = r.Password, Token = NewToken(), State = GameLogic.NewPlayer(now) };
                var (x, y) = FreeTile(_rng);
                _world.Add(new WorldObject { Id = _nextObjectId++, Kind = TileKind.City, X = x, Y = y, OwnerId = acc.Uid, OwnerName = acc.Name });
                acc.State.CityPlaced = true;
                acc.State.CityX = x;
                acc.State.CityY = y;
                _players[acc.Uid] = acc;
                return new AuthResponse { Ok = true, Token = acc.Token };
            }
        }

        public AuthResponse Login(AuthRequest r)
        {
            lock (Lock)
            {
                foreach (var a in _players.Values)
                    if (a.Name == r.Username?.Trim() && a.Password == r.Password) return new AuthResponse { Ok = true, Token = a.Token };
                return new AuthResponse { Error = "用户名或密码错误" };
            }
        }

        public StateResponse State(Account acc, StateResponse r)
        {
            GameLogic.Tick(acc.State, Now());
            r.State = acc.State;
            r.ServerTime = Now();
            return r;
        }

        public StateResponse Act(Account acc, ActionRequest a)
        {
            long now = Now();
            var s = acc.State;
            var r = new ActionResult();
            if (a.Type == ActionType.Attack || a.Type == ActionType.Gather || a.Type == ActionType.AttackCity)
            {
                GameLogic.Tick(s, now);
                var kind = a.Type == ActionType.Attack ? TileKind.Monster : a.Type == ActionType.Gather ? TileKind.Resource : TileKind.City;
                var target = _world.Find(o => o.Id == a.TargetId && o.Kind == kind);
                if (target != null && kind == TileKind.City) r.Error = CheckCity(acc, target);
                r.Error ??= ArmyLogic.StartMarch(s, target, a.Troops, now);
            }
            else r = GameLogic.Apply(s, a, now, _rng);
            return State(acc, new StateResponse { Ok = r.Error == null, Error = r.Error, Info = r.Info, Battle = r.Battle });
        }

        public WorldResponse World(int x0, int y0, int x1, int y1)
        {
            x0 = Math.Max(0, x0); y0 = Math.Max(0, y0);
            x1 = Math.Min(WorldConfig.Size - 1, x1); y1 = Math.Min(WorldConfig.Size - 1, y1);
            var inside = _world.FindAll(o => o.X >= x0 && o.X <= x1 && o.Y >= y0 && o.Y <= y1).ConvertAll(View);
            return new WorldResponse { Ok = true, Size = WorldConfig.Size, Objects = inside, ServerTime = Now() };
        }

        // 城池带上主人当前的火炉等级和联盟简称
        WorldObject View(WorldObject o)
        {
            if (o.Kind != TileKind.City) return o;
            var owner = _players[o.OwnerId];
            return new WorldObject { Id = o.Id, Kind = o.Kind, X = o.X, Y = o.Y, OwnerId = o.OwnerId, OwnerName = owner.Name, FurnaceLevel = GameLogic.FurnaceLevel(owner.State), AllianceTag = AllianceOf(owner)?.Tag };
        }

        void Push(Account acc, string message)
        {
            if (acc == null) return;
            foreach (var w in acc.Push) w.TryWrite(message);
        }

        /// <summary>到点的行军和集结，按到达先后结算。</summary>
        public void Resolve(long now)
        {
            var due = new List<Account>();
            foreach (var a in _players.Values)
                if (a.State.March is { Fought: false, Rally: false } m && m.ArriveAt <= now) due.Add(a);
            due.Sort((a, b) => a.State.March.ArriveAt.CompareTo(b.State.March.ArriveAt));
            foreach (var a in due) Arrive(a);
            ResolveRallies(now);
        }

        void Arrive(Account acc)
        {
            var s = acc.State;
            var m = s.March;
            GameLogic.Tick(s, m.ArriveAt);
            var target = _world.Find(o => o.Id == m.TargetId);
            if (target == null) ArmyLogic.ResolveMissing(s);
            else if (target.Kind == TileKind.Monster)
            {
                if (ArmyLogic.ResolveMonster(s)) _world.Remove(target);
            }
            else if (target.Kind == TileKind.Resource)
            {
                target.Amount -= ArmyLogic.ResolveGather(s, target.Amount);
                if (target.Amount <= 0) _world.Remove(target);
            }
            else
            {
                var defender = _players[target.OwnerId];
                GameLogic.Tick(defender.State, m.ArriveAt);
                PvpLogic.Resolve(s, acc.Name, defender.State);
                Push(defender, "state");
            }
            Push(acc, "state");
        }
    }
}
