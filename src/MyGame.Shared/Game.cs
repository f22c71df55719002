/*
 * Holds the shared rules for a player's base: creating a new save, looking up buildings, computing
 * hourly resource flow, advancing time and applying actions. Apply is the single entry point for
 * changing state. It first runs Tick so that stock and the build queue are current at the action's
 * timestamp, then dispatches on the action type. Tick splits elapsed time into segments and
 * recomputes rates for each one, so a finished building starts producing at its exact finish time.
 * Build and Upgrade share one queue slot (QueueBuildingId/QueueFinishAt); Tick raises the
 * building's level and clears that slot.
 */
using System;

namespace MyGame.Shared
{
    public static class GameLogic
    {
        /// <summary>
        /// Creates a save with starting stock and a level-1 furnace at cell (2,2). The furnace
        /// takes id 1 from NextId, so later buildings start at 2. HeroLogic.Init then seeds heroes
        /// against the same timestamp.
        /// </summary>
        public static PlayerState NewPlayer(long now)
        {
            var s = new PlayerState
            {
                Food = 500, Wood = 500, Coal = 200, Iron = 0,
                FurnaceOn = true, LastTick = now, NextId = 1,
            };
            s.Buildings.Add(new Building { Id = s.NextId++, Type = BuildingType.Furnace, Level = 1, X = 2, Y = 2 });
            HeroLogic.Init(s, now);
            return s;
        }

        /// <summary>
        /// Linear scan by id; returns the first match, or null when no building has that id.
        /// </summary>
        public static Building? Find(PlayerState s, int id)
        {
            foreach (var b in s.Buildings) if (b.Id == id) return b;
            return null;
        }

        /// <summary>
        /// Returns the building on a cell, or null. CheckBuild uses it to allow only one building
        /// per cell.
        /// </summary>
        public static Building? At(PlayerState s, int x, int y)
        {
            foreach (var b in s.Buildings) if (b.X == x && b.Y == y) return b;
            return null;
        }

        /// <summary>
        /// Level of the first furnace found, or 0 when there is none. This value gates unlocks,
        /// maximum levels and coal burn.
        /// </summary>
        public static int FurnaceLevel(PlayerState s)
        {
            foreach (var b in s.Buildings) if (b.Type == BuildingType.Furnace) return b.Level;
            return 0;
        }

        public static int Count(PlayerState s, BuildingType t)
        {
            int n = 0;
            foreach (var b in s.Buildings) if (b.Type == t) n++;
            return n;
        }

        /// <summary>
        /// Base survivors plus a per-level amount for each shelter. For example, shelters at levels
        /// 2 and 3 add 5 × SurvivorsPerShelterLevel.
        /// </summary>
        public static int Survivors(PlayerState s)
        {
            int n = GameConfig.BaseSurvivors;
            foreach (var b in s.Buildings)
                if (b.Type == BuildingType.Shelter) n += b.Level * GameConfig.SurvivorsPerShelterLevel;
            return n;
        }

        public static bool IsWarm(PlayerState s) => s.FurnaceOn && s.Coal > 0;
        public static bool IsFed(PlayerState s) => s.Food > 0;

        /// <summary>
        /// The penalties multiply, so a base that is both cold and unfed gets the product of both
        /// factors.
        /// </summary>
        public static double Efficiency(PlayerState s)
        {
            double e = 1.0;
            if (!IsWarm(s)) e *= GameConfig.ColdPenalty;
            if (!IsFed(s)) e *= GameConfig.HungerPenalty;
            return e;
        }

        /// <summary>
        /// The tech bonus cuts build time proportionally. For example, 100 s with a 0.2 bonus gives
        /// 80 s. The result is rounded and floored at 1 second, so the time is never zero or
        /// negative.
        /// </summary>
        public static long BuildTime(PlayerState s, BuildingType t, int level)
        {
            return Math.Max(1, (long)Math.Round(
                GameConfig.BuildSeconds(t, level) * (1 - TechLogic.Bonus(s, TechType.BuildSpeed))));
        }

        public static Cost NetPerHour(PlayerState s)
        {
            // Efficiency and the production tech bonus scale only what buildings produce;
            // consumption below is not scaled.
            double eff = Efficiency(s) * (1 + TechLogic.Bonus(s, TechType.Production));
            var net = new Cost();
            foreach (var b in s.Buildings)
            {
                var p = GameConfig.ProductionPerHour(b.Type, b.Level);
                net.Food += p.Food * eff;
                net.Wood += p.Wood * eff;
                net.Coal += p.Coal * eff;
                net.Iron += p.Iron * eff;
            }
            // Survivors eat food at a fixed rate whatever the efficiency.
            net.Food -= Survivors(s) * GameConfig.FoodPerSurvivorPerHour;
            // Coal burns only while the furnace is on, in proportion to the furnace level.
            if (s.FurnaceOn) net.Coal -= FurnaceLevel(s) * GameConfig.CoalBurnPerFurnaceLevelPerHour;
            return net;
        }

        /// <summary>分段推进资源，并在过程中完成建造。</summary>
        public static void Tick(PlayerState s, long now)
        {
            // Advances LastTick to now one segment at a time; does nothing when now is not after
            // LastTick.
            while (s.LastTick < now)
            {
                // Caps each segment at TickStepSeconds, so rate changes such as food running out
                // take effect at most one step late.
                long end = Math.Min(now, s.LastTick + GameConfig.TickStepSeconds);
                // Ends the segment at the queue finish time so the upgraded level produces from
                // that moment. The strict check against LastTick avoids a zero-length segment; a
                // finish time equal to LastTick is still completed by the check below.
                if (s.QueueBuildingId != 0 && s.QueueFinishAt > s.LastTick && s.QueueFinishAt < end) end = s.QueueFinishAt;
                end = ArmyLogic.NextEvent(s, end);  // 保证拆分点落在行军到达/回城时刻
                end = TechLogic.NextEvent(s, end);  // 保证拆分点也落在科研到期时刻
                // Segment length in hours; for example, 900 s gives 0.25.
                double dtH = (end - s.LastTick) / 3600.0;
                // Rates are taken from the state at the start of the segment and held constant
                // through it.
                var net = NetPerHour(s);
                // Stock is clamped at zero rather than going negative. An empty pantry then makes
                // IsFed false for the next segment.
                s.Food = Math.Max(0, s.Food + net.Food * dtH);
                s.Wood = Math.Max(0, s.Wood + net.Wood * dtH);
                s.Coal = Math.Max(0, s.Coal + net.Coal * dtH);
                s.Iron = Math.Max(0, s.Iron + net.Iron * dtH);
                s.LastTick = end;
                // The queue completes once its finish time is at or before the segment end. If the
                // building no longer exists, the level raise is skipped but the slot is still
                // cleared.
                if (s.QueueBuildingId != 0 && s.QueueFinishAt <= end)
                {
                    var b = Find(s, s.QueueBuildingId);
                    if (b != null) b.Level++;
                    s.QueueBuildingId = 0; s.QueueFinishAt = 0;
                }
                ArmyLogic.ProcessEvents(s, end);  // 顺手结算已到期的行军事件
                TechLogic.ProcessEvents(s, end);  // ……科研事件
            }
        }

        /// <summary>
        /// True only if every one of the four resources covers its part of the cost.
        /// </summary>
        public static bool CanAfford(PlayerState s, Cost c) =>
            s.Food >= c.Food && s.Wood >= c.Wood && s.Coal >= c.Coal && s.Iron >= c.Iron;

        /// <summary>
        /// Deducts without checking; Build and Upgrade call it only after their Check method has
        /// confirmed CanAfford.
        /// </summary>
        public static void Pay(PlayerState s, Cost c)
        {
            s.Food -= c.Food; s.Wood -= c.Wood; s.Coal -= c.Coal; s.Iron -= c.Iron;
        }

        /// <summary>唯一的状态变更入口——服务器和前端预测共用。</summary>
        public static ActionResult Apply(PlayerState s, ActionRequest a, long now, Random rng)
        {
            // Ticking first means the checks see current stock, and a queue that finished before
            // now is free again.
            Tick(s, now);
            var r = new ActionResult();
            switch (a.Type)
            {
                case ActionType.Build:
                    r.Error = Build(s, a.BuildingType, a.X, a.Y, now);
                    break;
                case ActionType.Upgrade:
                    r.Error = Upgrade(s, a.BuildingId, now);
                    break;
                case ActionType.ToggleFurnace:
                    s.FurnaceOn = !s.FurnaceOn;
                    break;
                case ActionType.Recruit:
                    r.Error = HeroLogic.Recruit(s, rng, now, out r.Info);
                    break;
                case ActionType.HeroLevelUp:
                    r.Error = HeroLogic.LevelUp(s, a.HeroId);
                    break;
                case ActionType.HeroStarUp:
                    r.Error = HeroLogic.StarUp(s, a.HeroId);
                    break;
                case ActionType.ToggleTeam:
                    r.Error = HeroLogic.ToggleTeam(s, a.HeroId);
                    break;
                case ActionType.Challenge:
                    r.Error = HeroLogic.Challenge(s, now, out r.Battle);
                    break;
                case ActionType.ClaimIdle:
                    r.Error = HeroLogic.ClaimIdle(s, now, out r.Info);
                    break;
                case ActionType.Train:
                    // Train gets a tier of at least 1, while Promote passes the requested tier
                    // unchanged.
                    r.Error = ArmyLogic.Train(s, a.TroopType, Math.Max(1, a.Tier), a.Count, now);
                    break;
                case ActionType.Promote:
                    r.Error = ArmyLogic.Promote(s, a.TroopType, a.Tier, a.Count, now);
                    break;
                case ActionType.Heal:
                    r.Error = PvpLogic.Heal(s, now);
                    break;
                case ActionType.ClaimMainTask:
                    r.Error = TaskLogic.ClaimMain(s, out r.Info);
                    break;
                case ActionType.ClaimDailyTask:
                    r.Error = TaskLogic.ClaimDaily(s, a.TaskId, now, out r.Info);
                    break;
                case ActionType.Research:
                    r.Error = TechLogic.Research(s, a.TechId, now);
                    break;
                default:
                    // An unknown type returns an error, and the only change to state is the Tick
                    // above.
                    r.Error = "未知操作";
                    break;
            }
            return r;
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns the first failing message, or null when the
        /// build is allowed.
        /// </summary>
        public static string? CheckBuild(PlayerState s, BuildingType t, int x, int y)
        {
            if (x < 0 || y < 0 || x >= GameConfig.GridWidth || y >= GameConfig.GridHeight) return "位置无效";
            if (At(s, x, y) != null) return "这里已经有建筑";
            if (s.QueueBuildingId != 0) return "建造队列忙";
            // Buildings still under construction count here, because Build adds them at level 0
            // right away.
            if (Count(s, t) >= GameConfig.MaxCount(t)) return "数量已达上限";
            if (FurnaceLevel(s) < GameConfig.UnlockFurnaceLevel(t)) return "需要火炉 " + GameConfig.UnlockFurnaceLevel(t) + " 级";
            if (!CanAfford(s, GameConfig.CostFor(t, 1))) return "资源不足";
            return null;
        }

        /// <summary>
        /// Returns null when the upgrade is allowed, or the first failing message.
        /// </summary>
        public static string? CheckUpgrade(PlayerState s, int id)
        {
            var b = Find(s, id);
            if (b == null) return "建筑不存在";
            if (s.QueueBuildingId != 0) return "建造队列忙";
            // The level cap depends on the furnace level. The furnace at its cap is fully
            // upgraded; any other building must wait for the furnace.
            if (b.Level >= GameConfig.MaxLevel(b.Type, FurnaceLevel(s)))
                return b.Type == BuildingType.Furnace ? "已满级" : "需要先升级火炉";
            if (!CanAfford(s, GameConfig.CostFor(b.Type, b.Level + 1))) return "资源不足";
            return null;
        }

        /// <summary>
        /// Charges the level-1 cost and places the building at level 0 at once, so it occupies its
        /// cell and counts toward MaxCount. Tick raises it to level 1 when QueueFinishAt is
        /// reached.
        /// </summary>
        private static string? Build(PlayerState s, BuildingType t, int x, int y, long now)
        {
            string? e = CheckBuild(s, t, x, y);
            if (e != null) return e;
            Pay(s, GameConfig.CostFor(t, 1));
            var b = new Building { Id = s.NextId++, Type = t, Level = 0, X = x, Y = y };
            s.Buildings.Add(b);
            s.QueueBuildingId = b.Id;
            s.QueueFinishAt = now + BuildTime(s, t, 1);
            // A new build counts toward the Upgrades statistic, the same as an upgrade.
            TaskLogic.Bump(s, StatType.Upgrades, 1, now);
            return null;
        }

        /// <summary>
        /// Charges the next level's cost and queues the upgrade; the level itself is raised later
        /// by Tick.
        /// </summary>
        private static string? Upgrade(PlayerState s, int id, long now)
        {
            string? e = CheckUpgrade(s, id);
            if (e != null) return e;
            // Cannot be null, because CheckUpgrade has just confirmed the building exists.
            var b = Find(s, id)!;
            Pay(s, GameConfig.CostFor(b.Type, b.Level + 1));
            s.QueueBuildingId = b.Id;
            s.QueueFinishAt = now + BuildTime(s, b.Type, b.Level + 1);
            TaskLogic.Bump(s, StatType.Upgrades, 1, now);
            return null;
        }
    }
}
