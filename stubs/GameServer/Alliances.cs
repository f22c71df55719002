// Stand-in for the game's server: alliances, help, rallies, world chat and the leaderboard.
using MyGame.Shared;

namespace MyGame.Server
{
    public partial class Game
    {
        readonly List<AllianceInfo> _alliances = new List<AllianceInfo>();
        readonly List<ChatMessage> _worldChat = new List<ChatMessage>();
        int _nextId = 1;

        AllianceInfo AllianceOf(Account acc) => _alliances.Find(a => a.Id == acc.AllianceId && acc.AllianceId != 0);

        bool SameAlliance(Account acc, long otherUid) => acc.AllianceId != 0 && _players[otherUid].AllianceId == acc.AllianceId;

        string CheckCity(Account acc, WorldObject city) => PvpLogic.CheckAttack(acc.State, acc.Uid, View(city), SameAlliance(acc, city.OwnerId));

        void PushMembers(AllianceInfo info, string message)
        {
            foreach (var m in info.Members) Push(_players[m.Uid], message);
        }

        public AllianceResponse AllianceView(Account acc, AllianceResponse r)
        {
            r ??= new AllianceResponse { Ok = true };
            r.MyUid = acc.Uid;
            r.ServerTime = Now();
            r.Mine = AllianceOf(acc);
            if (r.Mine != null) PruneHelps(r.Mine, r.ServerTime);
            else r.List = _alliances.ConvertAll(a => new AllianceSummary { Id = a.Id, Name = a.Name, Tag = a.Tag, Members = a.Members.Count, LeaderName = _players[a.LeaderId].Name });
            return r;
        }

        // 建造结束或帮满了的请求离开列表
        void PruneHelps(AllianceInfo info, long now)
        {
            info.Helps.RemoveAll(h =>
            {
                var s = _players[h.Uid].State;
                GameLogic.Tick(s, now);
                return h.Helps >= AllianceConfig.MaxHelps || s.QueueBuildingId != h.BuildingId;
            });
        }

        public AllianceResponse AllianceAct(Account acc, AllianceAction a)
        {
            long now = Now();
            GameLogic.Tick(acc.State, now);
            var info = AllianceOf(acc);
            string info2 = null;
            string error = a.Type switch
            {
                AllianceActionType.Create => Create(acc, info, a.Name?.Trim(), a.Tag?.Trim(), now),
                AllianceActionType.Join => Join(acc, info, a.AllianceId, now),
                _ when info == null => "你还没有加入联盟",
                AllianceActionType.Leave => Leave(acc, info),
                AllianceActionType.Kick => Kick(acc, info, a.Uid),
                AllianceActionType.Chat => Chat(acc, info, a.Text, now),
                AllianceActionType.RequestHelp => RequestHelp(acc, info),
                AllianceActionType.Help => Help(acc, info, a.RequestId, now, out info2),
                AllianceActionType.StartRally => StartRally(acc, info, a.TargetId, a.Troops, now),
                AllianceActionType.JoinRally => JoinRally(acc, info, a.RallyId, a.Troops, now),
                AllianceActionType.CancelRally => CancelRally(acc, info, a.RallyId, now),
                _ => "未知操作",
            };
            if (error == null) PushMembers(AllianceOf(acc) ?? info, "alliance");
            return AllianceView(acc, new AllianceResponse { Ok = error == null, Error = error, Info = info2 });
        }

        string Create(Account acc, AllianceInfo mine, string name, string tag, long now)
        {
            if (mine != null) return "你已经在联盟里了";
            if (name == null || name.Length < 2 || name.Length > 12) return "联盟名需要 2-12 个字";
            if (tag == null || tag.Length != 3 || !tag.All(char.IsAsciiLetterOrDigit)) return "简称需要 3 个字母或数字";
            if (_alliances.Exists(x => x.Name == name)) return "联盟名已被占用";
            if (_alliances.Exists(x => x.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))) return "简称已被占用";
            var info = new AllianceInfo { Id = _nextId++, Name = name, Tag = tag, LeaderId = acc.Uid };
            _alliances.Add(info);
            return Join(acc, null, info.Id, now);
        }

        string Join(Account acc, AllianceInfo mine, int id, long now)
        {
            if (mine != null) return "你已经在联盟里了";
            var info = _alliances.Find(x => x.Id == id);
            if (info == null) return "联盟不存在";
            if (info.Members.Count >= AllianceConfig.MaxMembers) return "联盟已满";
            info.Members.Add(new AllianceMember { Uid = acc.Uid, Name = acc.Name, JoinedAt = now });
            acc.AllianceId = info.Id;
            return null;
        }

        string Leave(Account acc, AllianceInfo info)
        {
            Remove(info, acc);
            if (info.Members.Count == 0) _alliances.Remove(info);
            else if (info.LeaderId == acc.Uid)
                info.LeaderId = info.Members.MinBy(m => m.JoinedAt).Uid;
            return null;
        }

        void Remove(AllianceInfo info, Account acc)
        {
            info.Members.RemoveAll(m => m.Uid == acc.Uid);
            info.Helps.RemoveAll(h => h.Uid == acc.Uid);
            acc.AllianceId = 0;
        }

        string Kick(Account acc, AllianceInfo info, long uid)
        {
            if (info.LeaderId != acc.Uid) return "只有盟主可以踢人";
            if (uid == acc.Uid || !info.Members.Exists(m => m.Uid == uid)) return "没有这个成员";
            Remove(info, _players[uid]);
            Push(_players[uid], "alliance");
            return null;
        }

        string Chat(Account acc, AllianceInfo info, string text, long now)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > AllianceConfig.MaxChatLength) return "消息需要 1-" + AllianceConfig.MaxChatLength + " 个字";
            info.Chat.Add(new ChatMessage { Id = _nextId++, Uid = acc.Uid, Name = acc.Name, Text = text, Time = now });
            if (info.Chat.Count > AllianceConfig.MaxChat) info.Chat.RemoveAt(0);
            return null;
        }

        string RequestHelp(Account acc, AllianceInfo info)
        {
            var s = acc.State;
            var b = GameLogic.Find(s, s.QueueBuildingId);
            if (b == null) return "没有正在建造的建筑";
            if (info.Helps.Exists(h => h.Uid == acc.Uid && h.BuildingId == b.Id)) return "已经请求过帮助了";
            info.Helps.Add(new HelpRequest
            {
                Id = _nextId++, Uid = acc.Uid, Name = acc.Name, BuildingId = b.Id,
                What = "建造 " + GameConfig.Name(b.Type) + " Lv." + (b.Level + 1),
                Total = GameLogic.BuildTime(s, b.Type, b.Level + 1), FinishAt = s.QueueFinishAt,
            });
            return null;
        }

        string Help(Account acc, AllianceInfo info, int requestId, long now, out string done)
        {
            done = null;
            PruneHelps(info, now);
            int helped = 0;
            foreach (var h in info.Helps)
            {
                if ((requestId != 0 && h.Id != requestId) || h.Uid == acc.Uid || h.Helpers.Contains(acc.Uid)) continue;
                var requester = _players[h.Uid];
                requester.State.QueueFinishAt -= AllianceConfig.HelpSeconds(h.Total);
                h.FinishAt = requester.State.QueueFinishAt;
                h.Helpers.Add(acc.Uid);
                h.Helps++;
                info.Members.Find(m => m.Uid == acc.Uid).Contribution++;
                Push(requester, "state");
                helped++;
            }
            if (helped == 0) return requestId != 0 ? "不能帮助这个请求" : "没有可以帮助的请求";
            PruneHelps(info, now);
            done = "帮助了 " + helped + " 次";
            return null;
        }

        string StartRally(Account acc, AllianceInfo info, int targetId, int[] troops, long now)
        {
            var target = _world.Find(o => o.Id == targetId && o.Kind != TileKind.Resource);
            if (target == null) return "目标无效";
            var s = acc.State;
            string err = target.Kind == TileKind.City ? CheckCity(acc, target) : null;
            if (err != null) return err;
            bool monster = target.Kind == TileKind.Monster;
            var r = new Rally
            {
                Id = _nextId++, LeaderUid = acc.Uid, LeaderName = acc.Name, TargetId = monster ? -1 : target.Id, TargetKind = target.Kind,
                TargetX = target.X, TargetY = target.Y, MonsterLevel = target.Level, DefenderId = target.OwnerId,
                TargetName = monster ? TroopConfig.MonsterName(target.Level) : _players[target.OwnerId].Name,
                LaunchAt = now + RallyConfig.WaitSeconds,
            };
            r.ArriveAt = r.LaunchAt + ArmyLogic.MarchTime(s, WorldConfig.Distance(s.CityX, s.CityY, target.X, target.Y));
            ArmyLogic.ArmyBonus(s, monster, out r.AtkBonus, out r.DefBonus, out r.HpBonus);
            err = Enlist(acc, r, troops, now);
            if (err == null) info.Rallies.Add(r);
            return err;
        }

        // 兵力交给集结，成员记下带了多少
        string Enlist(Account acc, Rally r, int[] troops, long now)
        {
            string error = RallyLogic.Commit(acc.State, r, troops, now);
            if (error == null) r.Members.Add(new RallyMember { Uid = acc.Uid, Name = acc.Name, Troops = (int[])troops.Clone() });
            return error;
        }

        string JoinRally(Account acc, AllianceInfo info, int rallyId, int[] troops, long now)
        {
            var r = info.Rallies.Find(x => x.Id == rallyId);
            if (r == null) return "集结不存在";
            if (now >= r.LaunchAt) return "集结已出发";
            if (r.Members.Count >= RallyConfig.MaxMembers) return "集结人数已满";
            if (r.Members.Exists(m => m.Uid == acc.Uid)) return "你已经在这个集结里了";
            return Enlist(acc, r, troops, now);
        }

        string CancelRally(Account acc, AllianceInfo info, int rallyId, long now)
        {
            var r = info.Rallies.Find(x => x.Id == rallyId);
            if (r == null) return "集结不存在";
            if (r.LeaderUid != acc.Uid) return "只有发起人可以取消";
            if (now >= r.LaunchAt) return "集结已出发";
            foreach (var m in r.Members)
            {
                var member = _players[m.Uid];
                GameLogic.Tick(member.State, now);
                RallyLogic.Abort(member.State, r.Id, "集结被 " + acc.Name + " 取消，部队返回。", now);
                Push(member, "state");
            }
            info.Rallies.Remove(r);
            return null;
        }

        void ResolveRallies(long now)
        {
            foreach (var info in _alliances)
                foreach (var r in info.Rallies.FindAll(x => x.ArriveAt <= now))
                {
                    FightRally(r);
                    info.Rallies.Remove(r);
                    PushMembers(info, "alliance");
                }
        }

        void FightRally(Rally r)
        {
            var lines = new List<string>();
            var plunder = new Cost();
            int[] survivors;
            bool won;
            Account defender = null;
            if (r.TargetKind == TileKind.Monster) won = RallyLogic.FightMonster(r, lines, out survivors);
            else
            {
                defender = _players[r.DefenderId];
                GameLogic.Tick(defender.State, r.ArriveAt);
                var battle = PvpLogic.FightCity(RallyLogic.TotalTroops(r), r.AtkBonus, r.DefBonus, r.HpBonus, defender.State, "被「" + r.LeaderName + "」的集结进攻", r.ArriveAt);
                won = battle.Won;
                survivors = battle.Survivors;
                plunder = battle.Plunder;
                lines = battle.Lines;
            }
            var each = RallyLogic.Split(r, survivors);
            double total = PvpLogic.Sum(RallyLogic.TotalTroops(r));
            for (int i = 0; i < r.Members.Count; i++)
            {
                var member = _players[r.Members[i].Uid];
                var share = TroopConfig.Times(plunder, PvpLogic.Sum(r.Members[i].Troops) / total);
                share = new Cost { Food = Math.Floor(share.Food), Wood = Math.Floor(share.Wood), Coal = Math.Floor(share.Coal), Iron = Math.Floor(share.Iron) };
                GameLogic.Tick(member.State, r.ArriveAt);
                RallyLogic.ApplyToMember(member.State, r, each[i], won, share, lines, r.ArriveAt);
                Push(member, "state");
            }
            Push(defender, "state");
        }

        public WorldChatResponse WorldChat(Account acc, string error)
        {
            int from = Math.Max(0, _worldChat.Count - RankConfig.WorldChatShown);
            return new WorldChatResponse { Ok = error == null, Error = error, MyUid = acc.Uid, Messages = _worldChat.GetRange(from, _worldChat.Count - from) };
        }

        public WorldChatResponse PostWorldChat(Account acc, string text)
        {
            long now = Now();
            if (string.IsNullOrWhiteSpace(text)) return WorldChat(acc, "不能发送空消息");
            if (text.Length > AllianceConfig.MaxChatLength) return WorldChat(acc, "消息太长了（最多 " + AllianceConfig.MaxChatLength + " 个字）");
            if (acc.LastChat != 0 && now - acc.LastChat < RankConfig.ChatCooldownSeconds) return WorldChat(acc, "说得太快了，歇一会儿再说");
            acc.LastChat = now;
            _worldChat.Add(new ChatMessage { Id = _nextId++, Uid = acc.Uid, Name = acc.Name, Text = text, Time = now });
            if (_worldChat.Count > RankConfig.WorldChatKeep) _worldChat.RemoveAt(0);
            foreach (var p in _players.Values) Push(p, "world");
            return WorldChat(acc, null);
        }

        public LeaderboardResponse Leaderboard(Account acc, RankType type)
        {
            long now = Now();
            foreach (var p in _players.Values) GameLogic.Tick(p.State, now);
            var all = _players.Values.OrderByDescending(p => RankLogic.Value(p.State, type)).ToList();
            var r = new LeaderboardResponse { Ok = true, Type = type, Players = all.Count, MyValue = RankLogic.Value(acc.State, type), MyRank = all.IndexOf(acc) + 1 };
            for (int i = 0; i < all.Count && i < RankConfig.TopCount; i++)
                r.Entries.Add(new LeaderboardEntry { Rank = i + 1, Uid = all[i].Uid, Name = all[i].Name, Tag = AllianceOf(all[i])?.Tag, Value = RankLogic.Value(all[i].State, type) });
            return r;
        }
    }
}
