/*
 * Holds leaderboard and world-chat response shapes, ranking constants, and the values players are
 * ranked by. RankLogic.Value picks a value by RankType, and any unlisted type falls back to total
 * power, matching RankConfig.Name. Power adds hero power, troop power wherever the troops are, 20
 * per building level and 30 per tech level, then rounds.
 */
using System;
using System.Collections.Generic;

namespace MyGame.Shared
{
    public class LeaderboardEntry
    {
        public int Rank;
        public long Uid;
        public string Name;
        public string Tag;      // 联盟名 + 名字
        public long Value;
    }
    public class LeaderboardResponse
    {
        public bool Ok;
        public RankType Type;
        public int MyRank;      // 0 = 不在榜上
        public long MyValue;
        public int Players;     // 总数
        public List<LeaderboardEntry> Entries = new List<LeaderboardEntry>();
    }

    // 世界频道
    public class WorldChatResponse
    {
        public bool Ok;
        public string Error;            // 发送失败时的原因
        public long MyUid;
        public List<ChatMessage> Messages = new List<ChatMessage>();
    }
    public class ChatRequest
    {
        public string Text;
    }

    public static class RankConfig
    {
        public const int TopCount = 50;
        public const int WorldChatKeep = 100;
        public const int WorldChatShown = 50;
        public const long ChatCooldownSeconds = 3;
        public const double PowerPerBuildingLevel = 20;
        public const double PowerPerTechLevel = 30;

        public static string Name(RankType t)
        {
            switch (t)
            {
                case RankType.Furnace: return "火炉等级";
                case RankType.Monster: return "最高野怪";
                case RankType.Explore: return "探险关卡";
                // Any RankType without its own case is labelled as total power.
                default: return "总战力";
            }
        }
    }

    public static class RankLogic
    {
        // 战力 = 英雄属性加权 + 兵力 + 建筑 + 科技。
        // 公式尽量直白：排行榜没有隐藏属性。
        public static long Power(PlayerState s)
        {
            double p = 0;
            foreach (Hero h in s.Heroes) p += HeroConfig.Power(HeroConfig.Stats(h));
            p += TroopPower(s.Troops);
            p += TroopPower(s.Wounded);
            // 在外面打仗的兵也算在身上
            if (s.March != null) p += TroopPower(s.March.Fought ? s.March.Survivors : s.March.Troops);
            // 正在治疗的人也在身上
            if (s.Healing != null) p += TroopPower(s.Healing.Troops);
            // Buildings whose levels add up to 10 give 200.
            foreach (Building b in s.Buildings) p += b.Level * RankConfig.PowerPerBuildingLevel;
            // TechLevels may be null, and then it adds nothing.
            if (s.TechLevels != null)
                foreach (int lv in s.TechLevels) p += lv * RankConfig.PowerPerTechLevel;
            return (long)Math.Round(p);
        }
        // 兵力算战力：取兵种模板，填上数量后直接套用战力公式
        private static double TroopPower(int[] troops)
        {
            // Null arrays count as 0. The loop is bounded by both lengths, so short or long arrays
            // are handled, and counts of zero or below are skipped.
            if (troops == null) return 0;
            double p = 0;
            for (int i = 0; i < troops.Length && i < TroopConfig.SlotCount; i++)
            {
                if (troops[i] <= 0) continue;
                Squad u = TroopConfig.Unit(i);
                // Each slot's unit template gets the slot's count and is scored with the same
                // formula as squads.
                u.Count = troops[i];
                p += TroopConfig.Power(u);
            }
            return p;
        }

        public static long Value(PlayerState s, RankType t)
        {
            switch (t)
            {
                case RankType.Furnace: return GameLogic.FurnaceLevel(s);
                case RankType.Monster: return s.HighestMonster;
                // ExploreStage 6 means stages 1–5 are cleared, so the value is 5; it never drops
                // below 0.
                case RankType.Explore: return Math.Max(0, s.ExploreStage - 1);   // ExploreStage 是下一个要打的关卡
                default: return Power(s);
            }
        }
    }
}
