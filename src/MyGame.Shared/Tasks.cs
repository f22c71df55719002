/*
 * Defines the story tasks, the daily tasks and the bonus for finishing every daily. Story tasks
 * read progress from current player state through their Progress function. Daily tasks leave
 * Progress null and name a StatType counter instead. RewardText formats a task's reward for
 * display.
 */
using System;
using System.Collections.Generic;

namespace MyGame.Shared
{
    // 主线 19 条。完成得物化成真资源/招募令，不能只在显示上做个"已完成"的标记。
    // Progress 是节点每次触发时去读玩家状态的，好过存一个进度数字再每次手工维护（容易漂移）。
    public class TaskDef
    {
        public int Id;
        public string Name;
        public long Target;
        /// <summary>
        /// Set only by MainDef; it is null for daily tasks and the all-daily bonus.
        /// </summary>
        public Func<PlayerState, long> Progress;
        public StatType Stat;               // 只对每日任务有意义
        public Cost Reward = new Cost();
        public int Tickets;
        public double Xp;
    }

    public static class TaskConfig
    {
        public const int StatCount = 7;
        /// <summary>
        /// One day in seconds.
        /// </summary>
        public const long DaySeconds = 86400;

        /// <summary>
        /// Stat keeps its default here, because story-task progress comes from Progress.
        /// </summary>
        static TaskDef MainDef(int id, string name, long target, Func<PlayerState, long> progress,
                               double food = 0, double wood = 0, double coal = 0, double iron = 0, int tickets = 0, double xp = 0)
        {
            return new TaskDef
            {
                Id = id, Name = name, Target = target, Progress = progress, Tickets = tickets, Xp = xp,
                Reward = new Cost { Food = food, Wood = wood, Coal = coal, Iron = iron },
            };
        }
        /// <summary>
        /// Progress stays null, so a daily task is measured only through its Stat counter.
        /// </summary>
        static TaskDef Daily(int id, string name, StatType stat, long target,
                             double food = 0, double wood = 0, double coal = 0, double iron = 0, int tickets = 0, double xp = 0)
        {
            return new TaskDef
            {
                Id = id, Name = name, Stat = stat, Target = target, Tickets = tickets, Xp = xp,
                Reward = new Cost { Food = food, Wood = wood, Coal = coal, Iron = iron },
            };
        }

        /// <summary>
        /// Ids run 1–19 in array order. ExploreStage − 1 counts cleared stages, so ExploreStage 2
        /// meets the target of 1.
        /// </summary>
        public static readonly TaskDef[] MainTasks =
        {
            MainDef(1,  "建造伐木场",         1, s => Built(s, BuildingType.Sawmill),           food: 200, wood: 200),
            MainDef(2,  "建造猎人小屋",       1, s => Built(s, BuildingType.HunterHut),         food: 300, wood: 200),
            MainDef(3,  "建造庇护所",         1, s => Built(s, BuildingType.Shelter),           wood: 300),
            MainDef(4,  "招募一次英雄",       1, s => TaskLogic.Stat(s, StatType.Recruits),     tickets: 2),
            MainDef(5,  "让 3 个英雄上阵",    3, s => s.Team.Count,                             xp: 300),
            MainDef(6,  "通关探险第 1 关",    1, s => s.ExploreStage - 1,                       tickets: 1, xp: 300),
            MainDef(7,  "火炉升到 2 级",      2, s => GameLogic.FurnaceLevel(s),                wood: 500, coal: 200),
            MainDef(8,  "建造煤矿",           1, s => Built(s, BuildingType.CoalMine),          coal: 300),
            MainDef(9,  "建造盾兵营",         1, s => Built(s, BuildingType.InfantryCamp),      food: 600, wood: 400),
            MainDef(10, "训练 50 名士兵",    50, s => TaskLogic.Stat(s, StatType.Trained),      food: 600, wood: 400),
            MainDef(11, "在地图上打败 1 只野怪", 1, s => TaskLogic.Stat(s, StatType.MonstersKilled), iron: 100, xp: 300),
            MainDef(12, "在地图上采集 1 次资源",  1, s => TaskLogic.Stat(s, StatType.Gathers),   food: 500, wood: 500),
            MainDef(13, "建造铁矿",           1, s => Built(s, BuildingType.IronMine),           iron: 200),
            MainDef(14, "火炉升到 3 级",      3, s => GameLogic.FurnaceLevel(s),                wood: 1000, coal: 400, iron: 100, tickets: 2),
            MainDef(15, "建造医院",           1, s => Built(s, BuildingType.Infirmary),           food: 800, wood: 800),
            MainDef(16, "任一英雄升到 5 级",  5, s => MaxHeroLevel(s),                          xp: 800),
            MainDef(17, "通关探险第 5 关",    5, s => s.ExploreStage - 1,                       tickets: 3),
            MainDef(18, "打败 5 级野怪",      5, s => s.HighestMonster,                         iron: 400, xp: 800),
            MainDef(19, "火炉升到 5 级",      5, s => GameLogic.FurnaceLevel(s),                wood: 3000, coal: 1000, iron: 500, tickets: 5),
        };

        /// <summary>
        /// Counts every built building of the type, so two sawmills give 2; level-0 entries are
        /// skipped.
        /// </summary>
        static int Built(PlayerState s, BuildingType t) { int n = 0; foreach (Building b in s.Buildings) if (b.Type == t && b.Level > 0) n++; return n; }
        /// <summary>
        /// Returns 0 when the player has no heroes.
        /// </summary>
        static int MaxHeroLevel(PlayerState s) { int m = 0; foreach (Hero h in s.Heroes) m = Math.Max(m, h.Level); return m; }

        public static readonly TaskDef[] DailyTasks =
        {
            Daily(1, "建造或升级 2 次", StatType.Upgrades, 2, food: 500, wood: 500),
            Daily(2, "训练 100 名士兵", StatType.Trained, 100, food: 800),
            Daily(3, "打败 3 只野怪", StatType.MonstersKilled, 3, iron: 200, xp: 300),
            Daily(4, "采集 2 次", StatType.Gathers, 2, coal: 300),
            Daily(5, "挑战探险 3 次", StatType.Challenges, 3, xp: 500),
            Daily(6, "领取挂机收益 1 次", StatType.IdleClaims, 1, tickets: 1),
        };

        public const int AllDailyBonusId = 100;     // 区别于任务自身的 1..6
        /// <summary>
        /// Target equals the number of daily tasks (6). Reward stays an empty Cost, so only tickets
        /// and XP are paid.
        /// </summary>
        public static readonly TaskDef AllDailyBonus = new TaskDef
        {
            Id = AllDailyBonusId, Name = "完成全部每日任务", Target = DailyTasks.Length, Tickets = 2, Xp = 500,
        };

        /// <summary>
        /// Lists only positive parts, separated by two spaces, and returns an empty string when
        /// there is nothing. Task 14 gives "木材 1000  煤炭 400  钢铁 100  招募令 ×2".
        /// </summary>
        public static string RewardText(TaskDef t)
        {
            List<string> parts = new List<string>();
            if (t.Reward.Food > 0) parts.Add("食物 " + t.Reward.Food);
            if (t.Reward.Wood > 0) parts.Add("木材 " + t.Reward.Wood);
            if (t.Reward.Coal > 0) parts.Add("煤炭 " + t.Reward.Coal);
            if (t.Reward.Iron > 0) parts.Add("钢铁 " + t.Reward.Iron);
            if (t.Tickets > 0) parts.Add("招募令 ×" + t.Tickets);
            if (t.Xp > 0) parts.Add("经验 " + t.Xp);
            return string.Join("  ", parts);
        }
    }
}
