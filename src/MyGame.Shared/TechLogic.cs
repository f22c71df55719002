/*
 * Defines the eight research techs and runs at most one research job per player. TechConfig holds
 * each tech's bonus, cost and timing formulas. TechLogic checks that an academy exists and is high
 * enough, pays the cost, and stores a ResearchJob with its finish time. Levels live in TechLevels,
 * indexed by TechType. NextEvent reports a pending finish time inside a time window, and
 * ProcessEvents applies the level once that time is reached, which frees the slot for the next
 * research.
 */
using System;

namespace MyGame.Shared
{
    /// <summary>
    /// The single research in progress; once the time passed to ProcessEvents reaches FinishAt, the
    /// level is granted.
    /// </summary>
    public class ResearchJob
    {
        public TechType Tech;
        public long FinishAt;
    }

    public class TechDef
    {
        public TechType Type;
        public string Name;
        public string Effect;     // {0} 替换成加成百分比
        public double PerLevel;   // 每级加成（小数）
        public Cost BaseCost;     // 1 级价格
    }

    public static class TechConfig
    {
        public const int Count = 8;
        public const int MaxLevel = 10;
        public const double BaseSeconds = 30;

        /// <summary>
        /// Def indexes this array by (int)TechType, so the entries must keep the enum's order and
        /// count.
        /// </summary>
        public static readonly TechDef[] All =
        {
            new TechDef { Type = TechType.Production,   Name = "资源产量", Effect = "所有资源产量 +{0}%",  PerLevel = 0.05, BaseCost = new Cost { Food = 300, Wood = 300 } },
            new TechDef { Type = TechType.BuildSpeed,   Name = "建造加速", Effect = "建造时间 -{0}%",      PerLevel = 0.04, BaseCost = new Cost { Wood = 400, Coal = 100 } },
            new TechDef { Type = TechType.TrainSpeed,   Name = "训练加速", Effect = "训练时间 -{0}%",      PerLevel = 0.05, BaseCost = new Cost { Food = 400, Wood = 200 } },
            new TechDef { Type = TechType.GatherSpeed,  Name = "采集加速", Effect = "采集速度 +{0}%",      PerLevel = 0.10, BaseCost = new Cost { Food = 200, Wood = 200, Coal = 100 } },
            new TechDef { Type = TechType.TroopAttack,  Name = "士兵攻击", Effect = "士兵攻击 +{0}%",      PerLevel = 0.03, BaseCost = new Cost { Food = 300, Iron = 60 } },
            new TechDef { Type = TechType.TroopDefense, Name = "士兵防御", Effect = "士兵防御 +{0}%",      PerLevel = 0.03, BaseCost = new Cost { Wood = 300, Iron = 60 } },
            new TechDef { Type = TechType.TroopHealth,  Name = "士兵生命", Effect = "士兵生命 +{0}%",      PerLevel = 0.03, BaseCost = new Cost { Food = 300, Coal = 100, Iron = 40 } },
            new TechDef { Type = TechType.MarchSpeed,   Name = "行军加速", Effect = "行军时间 -{0}%",      PerLevel = 0.05, BaseCost = new Cost { Food = 200, Coal = 150 } },
        };

        public static TechDef Def(TechType t) { return All[(int)t]; }

        public static string EffectText(TechType t, int level)
        {
            var d = Def(t);
            // Gives the total bonus as a whole percent: Production at level 3 gives 0.05*3*100 =
            // 15, so the text reads +15%.
            return string.Format(d.Effect, Math.Round(d.PerLevel * level * 100));
        }

        public static Cost CostFor(TechType t, int level)
        {
            // The price grows 1.5x per level and is then rounded: Production at level 3 costs
            // 300*2.25 = 675 food and 675 wood.
            var c = TroopConfig.Times(Def(t).BaseCost, Math.Pow(1.5, level - 1));
            c.Food = Math.Round(c.Food); c.Wood = Math.Round(c.Wood);
            c.Coal = Math.Round(c.Coal); c.Iron = Math.Round(c.Iron);
            return c;
        }

        public static long Seconds(int level, int academyLevel)
        {
            // Time grows 1.4x per level, and each academy level above 1 adds 10% speed: tech level
            // 3 with academy level 3 takes 30*1.96/1.2 = 49 seconds.
            return (long)Math.Round(BaseSeconds * Math.Pow(1.4, level - 1) / (1 + 0.1 * (academyLevel - 1)));
        }
    }

    public static class TechLogic
    {
        public static int Level(PlayerState s, TechType t)
        {
            // Unresearched techs and a short or missing level array read as level 0.
            if (s.TechLevels == null || (int)t >= s.TechLevels.Length) return 0;
            return s.TechLevels[(int)t];
        }

        public static double Bonus(PlayerState s, TechType t)
        {
            // The bonus is a fraction, not a percent: TroopAttack at level 4 gives 0.03*4 = 0.12.
            return TechConfig.Def(t).PerLevel * Level(s, t);
        }

        public static Building Academy(PlayerState s)
        {
            // Only a built academy (level above 0) counts, and the first match is used.
            foreach (var b in s.Buildings)
                if (b.Type == BuildingType.Academy && b.Level > 0) return b;
            return null;
        }

        public static string CheckResearch(PlayerState s, TechType t)
        {
            var acad = Academy(s);
            if (acad == null) return "需要先建造研究所";
            if (s.Research != null) return "正在研究其他科技";
            int next = Level(s, t) + 1;
            if (next > TechConfig.MaxLevel) return "已满级";
            // Besides the hard cap of MaxLevel, a tech can never be researched past the academy's
            // current level.
            if (next > acad.Level) return "需要先升级研究所";
            if (!GameLogic.CanAfford(s, TechConfig.CostFor(t, next))) return "资源不足";
            return null;
        }

        public static string Research(PlayerState s, TechType t, long now)
        {
            // Rejects an out-of-range enum value before Def indexes All with it.
            if ((int)t < 0 || (int)t >= TechConfig.Count) return "科技不存在";
            string err = CheckResearch(s, t);
            if (err != null) return err;
            int next = Level(s, t) + 1;
            // The cost is paid up front; the level itself is added only when the job finishes.
            GameLogic.Pay(s, TechConfig.CostFor(t, next));
            // The duration uses the academy level at the start, so a later academy upgrade does
            // not shorten a running job.
            s.Research = new ResearchJob
            {
                Tech = t,
                FinishAt = now + TechConfig.Seconds(next, Academy(s).Level),
            };
            return null;
        }

        public static long NextEvent(PlayerState s, long end)
        {
            // Returns the finish time only if it lies after LastTick and before end, otherwise
            // end, so time can be advanced up to the finish moment first.
            if (s.Research != null && s.Research.FinishAt > s.LastTick && s.Research.FinishAt < end)
                return s.Research.FinishAt;
            return end;
        }

        public static void ProcessEvents(PlayerState s, long t)
        {
            if (s.Research == null || s.Research.FinishAt > t) return;
            // Grows the level array to cover every tech before incrementing.
            if (s.TechLevels == null || s.TechLevels.Length < TechConfig.Count)
                System.Array.Resize(ref s.TechLevels, TechConfig.Count);
            s.TechLevels[(int)s.Research.Tech]++;
            // Clearing the job frees the single research slot that CheckResearch requires.
            s.Research = null;
        }
    }
}
