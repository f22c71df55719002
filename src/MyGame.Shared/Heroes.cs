/*
 * Defines the static hero roster, enemy generation, and the numeric curves for recruitment,
 * growth, power and stage rewards that HeroLogic uses. HeroDef is a fixed roster entry. Fighter is
 * a mutable battle copy whose Hp (and Def under auras) changes during a fight. Stats builds a
 * Fighter from a player's Hero by multiplying base stats by a level factor and a star factor.
 */
using System;
using System.Collections.Generic;

namespace MyGame.Shared
{
    public class HeroDef
    {
        public int Id;
        public string Name;
        public Rarity Rarity;
        public double Atk, Def, Hp;
    }

    public class Fighter
    {
        public string Name;
        public double Atk, Def, Hp, MaxHp;
        public int HeroId, SkillLevel; // 仅我方英雄；敌方为 0
    }

    public static class HeroConfig
    {
        public const int MaxTeam = 3;
        public const int MaxStars = 5;
        public const int ShardsPerDuplicate = 10;
        public const int StartTickets = 10;   // 开局那 10 次免费招募令
        public const int StarterHeroId = 1;   // 初始英雄
        public const int MaxBattleRounds = 30;
        public const double IdleMaxHours = 12;

        /// <summary>
        /// Three common, two rare and one epic entry, so every rarity that RollRarity can return
        /// has a non-empty pool.
        /// </summary>
        public static readonly HeroDef[] All = {
            new() { Id = 1, Name = "猎手·阿岩", Rarity = Rarity.Common, Atk = 30, Def = 15, Hp = 200 },
            new() { Id = 2, Name = "樵夫·大木", Rarity = Rarity.Common, Atk = 20, Def = 25, Hp = 260 },
            new() { Id = 3, Name = "医者·青禾", Rarity = Rarity.Common, Atk = 22, Def = 18, Hp = 230 },
            new() { Id = 4, Name = "枪手·烈风", Rarity = Rarity.Rare,   Atk = 45, Def = 20, Hp = 240 },
            new() { Id = 5, Name = "盾卫·铁山", Rarity = Rarity.Rare,   Atk = 25, Def = 40, Hp = 360 },
            new() { Id = 6, Name = "雪狼·白夜", Rarity = Rarity.Epic,   Atk = 65, Def = 30, Hp = 320 },
        };

        public static HeroDef? Def(int id)
        {
            foreach (var d in All) if (d.Id == id) return d;
            return null;
        }

        public static string RarityName(Rarity r) => r switch
        {
            Rarity.Rare => "稀有",
            Rarity.Epic => "史诗",
            _ => "普通",
        };

        /// <summary>
        /// Gives a 5% chance of epic, 25% rare and 70% common.
        /// </summary>
        public static Rarity RollRarity(Random rng)
        {
            double roll = rng.NextDouble();
            if (roll < 0.05) return Rarity.Epic;
            if (roll < 0.30) return Rarity.Rare;
            return Rarity.Common;
        }

        // —— 养成曲线 ——

        public static int MaxLevel(int furnaceLevel) => 10 * furnaceLevel;
        public static double LevelUpXp(int level) => 100 * level;
        public static int StarUpShards(int stars) => 10 * stars;

        /// <summary>英雄当前战斗属性：基础 × 等级成长 × 星级加成。</summary>
        public static Fighter Stats(Hero h)
        {
            var d = Def(h.DefId)!;
            // Each level adds 10% and each star adds 50%. For example, level 5 with 3 stars gives
            // 1.4 × 2.0 = 2.8, so the hunter's Atk 30 becomes 84.
            double lvl = 1 + 0.10 * (h.Level - 1);
            double star = 1 + 0.50 * (h.Stars - 1);
            return new Fighter
            {
                Name = d.Name,
                Atk = d.Atk * lvl * star,
                Def = d.Def * lvl * star,
                Hp = d.Hp * lvl * star,
                MaxHp = d.Hp * lvl * star,
                HeroId = d.Id,
                SkillLevel = SkillConfig.Level(h),
            };
        }

        /// <summary>
        /// Weighted sum of Atk × 3, Def × 2 and Hp × 0.5, rounded; used for team and enemy power
        /// ratings.
        /// </summary>
        public static double Power(Fighter f) => Math.Round(f.Atk * 3 + f.Def * 2 + f.Hp * 0.5);

        public static List<Fighter> Enemies(int stage)
        {
            // Enemies gain 12% per stage; at stage 6 the scale is 1.6, giving Atk 25.6, Def 16 and
            // Hp 240. They leave MaxHp at 0, which shown code reads only for heroes.
            double scale = 1 + 0.12 * (stage - 1);
            var list = new List<Fighter>();
            for (int i = 0; i < 3; i++)
                list.Add(new Fighter { Name = "冰原狼" + (i + 1), Atk = 16 * scale, Def = 10 * scale, Hp = 150 * scale });
            return list;
        }

        public static int StageTickets(int stage) => stage % 5 == 0 ? 3 : 1;
        public static double StageXp(int stage) => 100 * stage;
        /// <summary>
        /// Win rewards grow linearly: stage 4 gives 200 tickets' worth of nothing extra, 400 XP,
        /// 800 food and 800 wood.
        /// </summary>
        public static Cost StageResources(int stage) => new() { Food = 200 * stage, Wood = 200 * stage };

        public static double IdleXpPerHour(int cleared) => 60 + 20 * cleared;
        public static double IdleFoodPerHour(int cleared) => 100 + 40 * cleared;
    }
}
