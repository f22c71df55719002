/*
 * Defines hero skills whose strength grows linearly with level, plus the tables that map hero ids
 * to them. SkillDef.Value gives Base + PerLevel × (level − 1), and Text shows it as a whole
 * percent in Desc. SkillConfig builds a new skill object on each call for hero ids 1–6 and returns
 * null for any other id. Skill level is the hero's star count.
 */
using System;

namespace MyGame.Shared
{
    public class SkillDef
    {
        public string Name;
        public string Desc;     // 含 {0} 占位，显示的是当前 Lv 对应的百分比
        public double Base;
        public double PerLevel;
        /// <summary>
        /// Counted in rounds, per the descriptions; kinds that set no Cooldown leave it at 0.
        /// </summary>
        public int Cooldown;

        // 按英雄当前 Lv（可带星）算出实际数值
        public double Value(int level) { return Base + PerLevel * (level - 1); }
        /// <summary>
        /// Value is multiplied by 100 and rounded into {0}, so 2.6 shows as "260%".
        /// </summary>
        public string Text(int level) { return string.Format(Desc, Math.Round(Value(level) * 100)); }
    }

    public enum ExploreSkillKind
    {
        Strike,             // 周期性点名伤害
        TeamDefense,        // 开场全队防御加成
        Heal,               // 周期性为 HP 最低的队友回血
        Sweep,              // 周期性全体伤害
        DamageReduction,    // 全队受到的伤害减免（有上限）
    }
    public class ExploreSkill : SkillDef
    {
        public ExploreSkillKind Kind;
    }

    public enum ExpeditionSkillKind
    {
        Attack, Defense, Health, AllStats, HuntAttack, GatherSpeed,
    }
    public class ExpeditionSkill : SkillDef
    {
        public ExpeditionSkillKind Kind;
    }

    public static class SkillConfig
    {
        /// <summary>
        /// Cap for DamageReduction. The kind-5 skill reaches it at level 11: 0.10 + 0.04 × 10 =
        /// 0.5.
        /// </summary>
        public const double MaxDamageReduction = 0.5;

        // 探险技能等级 = 英雄当前星级
        public static int Level(Hero h) { return h.Stars; }

        // 探险中技能
        public static ExploreSkill Explore(int heroId)
        {
            // Each call builds a fresh object, so changing a returned skill does not affect later
            // calls.
            switch (heroId)
            {
                case 1: return new ExploreSkill { Name = "精准射击", Kind = ExploreSkillKind.Strike, Cooldown = 3, Base = 2.0, PerLevel = 0.3, Desc = "每 3 回合对最前面的敌人造成 {0}% 伤害" };
                case 2: return new ExploreSkill { Name = "坚守", Kind = ExploreSkillKind.TeamDefense, Base = 0.10, PerLevel = 0.05, Desc = "开场时全队防御 +{0}%" };
                case 3: return new ExploreSkill { Name = "治疗", Kind = ExploreSkillKind.Heal, Cooldown = 2, Base = 1.5, PerLevel = 0.25, Desc = "每 2 回合为血量最低的队友恢复 {0}% 攻击力的生命" };
                case 4: return new ExploreSkill { Name = "横扫", Kind = ExploreSkillKind.Sweep, Cooldown = 3, Base = 0.8, PerLevel = 0.15, Desc = "每 3 回合对所有敌人造成 {0}% 伤害" };
                case 5: return new ExploreSkill { Name = "铁壁", Kind = ExploreSkillKind.DamageReduction, Base = 0.10, PerLevel = 0.04, Desc = "全队受到的伤害 -{0}%" };
                case 6: return new ExploreSkill { Name = "狼嚎", Kind = ExploreSkillKind.Sweep, Cooldown = 4, Base = 1.5, PerLevel = 0.25, Desc = "每 4 回合对所有敌人造成 {0}% 伤害" };
                default: return null;
            }
        }

        // 远征采集中技能
        public static ExpeditionSkill Expedition(int heroId)
        {
            // Expedition values are fractions: 0.04 at level 1 is shown as 4%.
            switch (heroId)
            {
                case 1: return new ExpeditionSkill { Name = "猎人直觉", Kind = ExpeditionSkillKind.HuntAttack, Base = 0.04, PerLevel = 0.02, Desc = "打野怪时士兵攻击 +{0}%" };
                case 2: return new ExpeditionSkill { Name = "伐木好手", Kind = ExpeditionSkillKind.GatherSpeed, Base = 0.10, PerLevel = 0.05, Desc = "采集速度 +{0}%" };
                case 3: return new ExpeditionSkill { Name = "急救", Kind = ExpeditionSkillKind.Health, Base = 0.03, PerLevel = 0.015, Desc = "士兵生命 +{0}%" };
                case 4: return new ExpeditionSkill { Name = "锐气", Kind = ExpeditionSkillKind.Attack, Base = 0.04, PerLevel = 0.02, Desc = "士兵攻击 +{0}%" };
                case 5: return new ExpeditionSkill { Name = "坚盾", Kind = ExpeditionSkillKind.Defense, Base = 0.04, PerLevel = 0.02, Desc = "士兵防御 +{0}%" };
                case 6: return new ExpeditionSkill { Name = "狼群", Kind = ExpeditionSkillKind.AllStats, Base = 0.03, PerLevel = 0.015, Desc = "士兵攻击、防御、生命 +{0}%" };
                default: return null;
            }
        }
    }
}
