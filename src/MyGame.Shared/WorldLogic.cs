/*
 * Describes world-map objects and the formulas for resource stock, distance, march time and
 * monster level. WorldObject holds one map entry, with Res as a 0–3 resource code. WorldResponse
 * carries a list of these objects together with the map size and server time. ResName and Add both
 * map codes 1 to 3 to wood, coal and iron, and any other code to food.
 */
using System;
using System.Collections.Generic;

namespace MyGame.Shared
{
    public class WorldObject
    {
        public int Id;
        public TileKind Kind;
        public int X, Y;
        public int Level;
        public int Res;          // 资源类型：0食物 1木材 2煤炭 3钢铁
        public double Amount;    // 剩余资源
        public long OwnerId;     // 非 0 表示玩家城市
        public string OwnerName;
        public int FurnaceLevel;
        public string AllianceTag;
    }

    public class WorldResponse
    {
        public bool Ok;
        public int Size;
        public List<WorldObject> Objects;
        public long ServerTime;
    }

    public static class WorldConfig
    {
        public const int Size = 60;                          // 地图边长（格）
        public const int MonsterCount = 250;
        public const int ResourceCount = 150;
        public const int MaxMonsterLevel = 20;
        public const int MaxResourceLevel = 5;

        public const double LoadPerTroop = 10;               // 每个兵携带 10 资源
        public const double GatherPerTroopPerSecond = 0.2;   // 每兵每秒采集 0.2

        public static string ResName(int r)
        {
            switch (r)
            {
                case 1: return "木材";
                case 2: return "煤炭";
                case 3: return "钢铁";
                default: return "食物";
            }
        }

        /// <summary>资源点等级越高储量越多</summary>
        public static double ResourceAmount(int level) { return 2000.0 * level; }

        public static double Distance(int x1, int y1, int x2, int y2)
        {
            int dx = x1 - x2, dy = y1 - y2;
            // Straight-line distance: (0,0) to (3,4) is 5.
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>出征/采集来回的行军时间（秒）</summary>
        public static long MarchSeconds(double distance)
        {
            // A fixed 5 seconds plus 1.5 seconds per tile of distance: distance 10 takes 5 + 15 =
            // 20 seconds.
            return 5 + (long)Math.Round(distance * 1.5);
        }

        /// <summary>按地图位置给怪物定等级：地图最中心最强</summary>
        public static int MonsterLevelAt(int x, int y, System.Random rng)
        {
            // With Size 60, mid is 29.5 and the centre tile used is (29,29).
            double mid = (Size - 1) / 2.0;
            double d = Distance(x, y, (int)mid, (int)mid);
            // Closeness falls linearly from 1 at the centre to 0 at distance mid, and is clamped
            // at 0 beyond that, for example at the corners.
            double center = Math.Max(0, 1 - d / mid);
            // Squaring makes levels climb steeply near the centre, and rng adds 0 to 2: the centre
            // gives 18 to 20, the corners 1 to 3, all capped at MaxMonsterLevel.
            int lvl = 1 + (int)(center * center * 17) + rng.Next(0, 3);
            return Math.Min(MaxMonsterLevel, lvl);
        }

        public static void Add(Cost c, int res, double amount)
        {
            switch (res)
            {
                // Adds the amount to the Cost field that matches the resource code.
                case 1: c.Wood += amount; break;
                case 2: c.Coal += amount; break;
                case 3: c.Iron += amount; break;
                default: c.Food += amount; break;
            }
        }
    }
}
