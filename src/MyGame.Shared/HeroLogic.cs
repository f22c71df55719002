/*
 * Implements hero recruitment, levelling, star-up, team selection, idle rewards and stage battles
 * on PlayerState. Each action has a Check method that returns an error string or null without
 * changing state; the action method reruns that check before it spends anything. Heroes are keyed
 * by definition id, and Team holds those ids rather than hero objects, so team members are
 * resolved through Find. Challenge turns the team into fresh Fighter copies from HeroConfig.Stats,
 * runs Fight against generated enemies, and grants rewards and advances ExploreStage only on a
 * win.
 */
using System;
using System.Collections.Generic;

namespace MyGame.Shared
{
    public static class HeroLogic
    {
        /// <summary>新档开局：给招募令和初始英雄。已初始化过（ExploreStage > 0）则不再发放。</summary>
        public static void Init(PlayerState s, long now)
        {
            // A nonzero ExploreStage marks the save as set up; the idle clock starts at the same
            // timestamp.
            if (s.ExploreStage != 0) return;
            s.ExploreStage = 1;
            s.IdleSince = now;
            s.RecruitTickets = HeroConfig.StartTickets;
            s.Heroes.Add(new Hero { DefId = HeroConfig.StarterHeroId, Level = 1, Stars = 1 });
            s.Team.Add(HeroConfig.StarterHeroId);
        }

        /// <summary>
        /// Recruit turns duplicates into shards instead of adding a second hero, so there is at
        /// most one hero per definition id.
        /// </summary>
        public static Hero? Find(PlayerState s, int defId)
        {
            foreach (var h in s.Heroes) if (h.DefId == defId) return h;
            return null;
        }

        /// <summary>
        /// Sums the rated power of current team members; any team id without a matching hero is
        /// skipped.
        /// </summary>
        public static double TeamPower(PlayerState s)
        {
            double sum = 0;
            foreach (int id in s.Team)
            {
                var h = Find(s, id);
                if (h != null) sum += HeroConfig.Power(HeroConfig.Stats(h));
            }
            return sum;
        }

        /// <summary>
        /// Sums the rated power of the enemies HeroConfig generates for the given stage.
        /// </summary>
        public static double EnemyPower(int stage)
        {
            double sum = 0;
            foreach (var f in HeroConfig.Enemies(stage)) sum += HeroConfig.Power(f);
            return sum;
        }

        /// <summary>
        /// Elapsed hours since the last claim, clamped below at 0 and capped at IdleMaxHours. For
        /// example, 3 h 30 min gives 3.5, and 20 h gives 12.
        /// </summary>
        public static double IdleHours(PlayerState s, long now) =>
            Math.Min(HeroConfig.IdleMaxHours, Math.Max(0, now - s.IdleSince) / 3600.0);

        public static string? Recruit(PlayerState s, Random rng, long now, out string? info)
        {
            info = null;
            // The ticket is spent and the statistic bumped before the roll, so every recruit costs
            // exactly one ticket.
            if (s.RecruitTickets < 1) return "招募令不足";
            s.RecruitTickets -= 1;
            TaskLogic.Bump(s, StatType.Recruits, 1, now);
            // Draws from rng twice: once for rarity, then once for the index within that rarity.
            // The roster has at least one definition of each rarity, so the pool is never empty.
            var rarity = HeroConfig.RollRarity(rng);
            var pool = new List<HeroDef>();
            foreach (var d in HeroConfig.All) if (d.Rarity == rarity) pool.Add(d);
            var def = pool[rng.Next(pool.Count)];
            var existing = Find(s, def.Id);
            string name = "【" + HeroConfig.RarityName(def.Rarity) + "】" + def.Name;
            if (existing == null)
            {
                s.Heroes.Add(new Hero { DefId = def.Id, Level = 1, Stars = 1 });
                info = "获得新英雄 " + name + "！";
            }
            else
            {
                // A duplicate converts to ShardsPerDuplicate shards. That is 10, exactly the cost
                // of going from 1 to 2 stars.
                existing.Shards += HeroConfig.ShardsPerDuplicate;
                info = "重复英雄 " + name + "，转为碎片 ×" + HeroConfig.ShardsPerDuplicate;
            }
            return null;
        }

        public static string? CheckLevelUp(PlayerState s, int defId)
        {
            var h = Find(s, defId);
            if (h == null) return "没有这个英雄";
            // The level cap is 10 × furnace level, and the cost is 100 × current level; for
            // example, level 3 to 4 costs 300 XP.
            if (h.Level >= HeroConfig.MaxLevel(GameLogic.FurnaceLevel(s))) return "需要先升级火炉";
            if (s.HeroXp < HeroConfig.LevelUpXp(h.Level)) return "经验不足";
            return null;
        }

        public static string? LevelUp(PlayerState s, int defId)
        {
            string? e = CheckLevelUp(s, defId);
            if (e != null) return e;
            var h = Find(s, defId)!;
            // The cost is read at the current level, before the increment.
            s.HeroXp -= HeroConfig.LevelUpXp(h.Level);
            h.Level += 1;
            return null;
        }

        public static string? CheckStarUp(PlayerState s, int defId)
        {
            var h = Find(s, defId);
            if (h == null) return "没有这个英雄";
            // Star-up costs 10 × current stars in shards; for example, 2 to 3 stars costs 20.
            if (h.Stars >= HeroConfig.MaxStars) return "已满星";
            if (h.Shards < HeroConfig.StarUpShards(h.Stars)) return "碎片不足";
            return null;
        }

        public static string? StarUp(PlayerState s, int defId)
        {
            string? e = CheckStarUp(s, defId);
            if (e != null) return e;
            var h = Find(s, defId)!;
            h.Shards -= HeroConfig.StarUpShards(h.Stars);
            h.Stars += 1;
            return null;
        }

        public static string? ToggleTeam(PlayerState s, int defId)
        {
            if (Find(s, defId) == null) return "没有这个英雄";
            // Removing a member is always allowed, even at full size; only adding is limited to
            // MaxTeam.
            if (s.Team.Contains(defId)) { s.Team.Remove(defId); return null; }
            if (s.Team.Count >= HeroConfig.MaxTeam) return "最多上阵 " + HeroConfig.MaxTeam + " 个英雄";
            s.Team.Add(defId);
            return null;
        }

        public static string? ClaimIdle(PlayerState s, long now, out string? info)
        {
            info = null;
            double hours = IdleHours(s, now);
            // Less than one minute of idle time is refused.
            if (hours < 1.0 / 60) return "还没有收益";
            // ExploreStage is the stage being faced, so cleared stages are one fewer. For example,
            // at stage 3 with 2.5 h idle, XP is floor(2.5 × 100) = 250 and food is floor(2.5 ×
            // 180) = 450.
            int cleared = s.ExploreStage - 1;
            double xp = Math.Floor(hours * HeroConfig.IdleXpPerHour(cleared));
            double food = Math.Floor(hours * HeroConfig.IdleFoodPerHour(cleared));
            s.HeroXp += xp;
            s.Food += food;
            // Resetting the clock to now discards the floored fractions and any time beyond the
            // 12-hour cap.
            s.IdleSince = now;
            TaskLogic.Bump(s, StatType.IdleClaims, 1, now);
            info = "领取挂机收益：经验 " + xp + "，食物 " + food;
            return null;
        }

        public static string? Challenge(PlayerState s, long now, out BattleReport? report)
        {
            report = null;
            var mine = new List<Fighter>();
            foreach (int id in s.Team)
            {
                var h = Find(s, id);
                // Stats returns new Fighter objects, so battle damage never changes the stored
                // heroes.
                if (h != null) mine.Add(HeroConfig.Stats(h));
            }
            // An empty team is refused before the statistic is bumped; a lost fight still counts
            // as a challenge.
            if (mine.Count == 0) return "请先让英雄上阵";
            int stage = s.ExploreStage;
            TaskLogic.Bump(s, StatType.Challenges, 1, now);
            report = Fight(mine, HeroConfig.Enemies(stage));
            report.Stage = stage;
            if (report.Win)
            {
                // Every fifth stage pays 3 tickets instead of 1.
                int tickets = HeroConfig.StageTickets(stage);
                double xp = HeroConfig.StageXp(stage);
                var res = HeroConfig.StageResources(stage);
                s.RecruitTickets += tickets;
                s.HeroXp += xp;
                s.Food += res.Food;
                s.Wood += res.Wood;
                s.ExploreStage = stage + 1;
                report.Lines.Add("胜利！奖励：招募令 ×" + tickets + "，经验 " + xp + "，食物 " + res.Food + "，木材 " + res.Wood);
            }
            else report.Lines.Add("失败…提升英雄等级、星级或换阵容再来");
            return null;
        }

        // 核心算式：outDmg = actorAtk^2 / (actorAtk + targetDef)
        private static double Damage(Fighter from, Fighter to)
            => from.Atk * from.Atk / (from.Atk + to.Def);

        /// <summary>
        /// All single-target attacks focus on the first living fighter in list order.
        /// </summary>
        private static Fighter? FirstAlive(List<Fighter> list)
        {
            foreach (var f in list) if (f.Hp > 0) return f;
            return null;
        }

        /// <summary>
        /// Damage is clamped to remaining Hp, so the returned value is damage actually dealt. A
        /// death is recorded when Hp falls to 0.
        /// </summary>
        private static double Hit(Fighter target, double dmg, List<string> deaths)
        {
            dmg = Math.Min(target.Hp, dmg);
            target.Hp -= dmg;
            if (target.Hp <= 0) deaths.Add(target.Name);
            return dmg;
        }

        /// <summary>
        /// Text after the '·' separator in a hero name. Enemy names contain none, so they are
        /// returned whole.
        /// </summary>
        private static string Short(Fighter f)
        {
            int i = f.Name.IndexOf('·');
            return i >= 0 ? f.Name.Substring(i + 1) : f.Name;
        }

        /// <summary>
        /// Side a is the player's team and side b the enemies. It returns Win true only if every
        /// enemy falls within MaxBattleRounds. Fighters' Hp, and Def under auras, are changed in
        /// place.
        /// </summary>
        public static BattleReport Fight(List<Fighter> a, List<Fighter> b)
        {
            var r = new BattleReport();

            // —— 第一遍：战斗开始时生效的光环（对我方全队）——
            double damageReduction = 0;
            foreach (var f in a)
            {
                var sk = f.HeroId > 0 ? SkillConfig.Explore(f.HeroId) : null;
                if (sk == null) continue;
                double v = sk.Value(f.SkillLevel);
                if (sk.Kind == ExploreSkillKind.TeamDefense)
                {
                    foreach (var x in a) x.Def *= 1 + v; // 遍历到自己时会生效，有意为之
                    r.Lines.Add(Short(f) + "「" + sk.Name + "」：全队防御 +" + Math.Round(v * 100) + "%");
                }
                else if (sk.Kind == ExploreSkillKind.DamageReduction)
                {
                    // Damage-reduction auras from several heroes add together before the cap
                    // below.
                    damageReduction += v;
                    r.Lines.Add(Short(f) + "「" + sk.Name + "」：全队受到伤害 -" + Math.Round(v * 100) + "%");
                }
            }
            damageReduction = Math.Min(SkillConfig.MaxDamageReduction, damageReduction);

            // Uses the larger side size so every index gets a turn; Strike skips indexes missing
            // on the shorter side.
            int n = Math.Max(a.Count, b.Count);
            for (int round = 1; round <= HeroConfig.MaxBattleRounds; round++)
            {
                double dmgA = 0, dmgB = 0;
                var deaths = new List<string>();
                var skillLog = new List<string>();

                // —— 主动技能：按冷却回合出手 ——
                foreach (var f in a)
                {
                    // Enemies have HeroId 0, so only heroes use skills.
                    if (f.Hp <= 0 || f.HeroId == 0) continue;
                    var sk = SkillConfig.Explore(f.HeroId);
                    // A cooldown of 0 marks an aura, with no active use. Otherwise the skill fires
                    // on rounds divisible by the cooldown; with 3, that is rounds 3, 6 and 9.
                    if (sk == null || sk.Cooldown == 0 || round % sk.Cooldown != 0) continue;
                    double v = sk.Value(f.SkillLevel);
                    if (sk.Kind == ExploreSkillKind.Strike)
                    {
                        var t = FirstAlive(b);
                        if (t != null) { double d = Hit(t, v * Damage(f, t), deaths); dmgA += d; skillLog.Add(Short(f) + "「" + sk.Name + "」" + Math.Round(d)); }
                    }
                    else if (sk.Kind == ExploreSkillKind.Sweep)
                    {
                        double s = 0;
                        // A sweep hits each enemy still alive, and its per-target damage comes
                        // from the same formula.
                        foreach (var t in b) if (t.Hp > 0) s += Hit(t, v * Damage(f, t), deaths);
                        dmgA += s; skillLog.Add(Short(f) + "「" + sk.Name + "」" + Math.Round(s));
                    }
                    else if (sk.Kind == ExploreSkillKind.Heal)
                    {
                        Fighter? ally = null;
                        foreach (var x in a)
                            if (x.Hp > 0 && (ally == null || x.Hp / x.MaxHp < ally.Hp / ally.MaxHp)) ally = x;
                        // Healing scales with the caster's Atk and is capped at the target's
                        // missing Hp.
                        double healed = Math.Min(ally!.MaxHp - ally.Hp, v * f.Atk);
                        ally.Hp += healed;
                        skillLog.Add(Short(f) + "「" + sk.Name + "」" + Short(ally) + " +" + Math.Round(healed));
                    }
                    // TeamDefense/DamageReduction 是光环，已在战斗前生效，这里跳过
                }

                // Normal attacks are skipped when skills have already killed every enemy.
                if (FirstAlive(b) != null)
                {
                    // Attacks alternate by index, a[i] before b[i], so an enemy killed by a[i]
                    // does not strike back that round.
                    for (int i = 0; i < n; i++)
                    {
                        dmgA += Strike(a, i, b, deaths, 1);
                        // Only enemy damage is reduced, by the capped aura total.
                        dmgB += Strike(b, i, a, deaths, 1 - damageReduction);
                    }
                }
                string line = "第" + round + "回合：我方造成 " + Math.Round(dmgA) + "，敌方造成 " + Math.Round(dmgB);
                if (skillLog.Count > 0) line += "；" + string.Join("，", skillLog);
                if (deaths.Count > 0) line += "（" + string.Join("、", deaths) + " 倒下）";
                r.Lines.Add(line);

                // Victory is checked before defeat, so a round that ends with both sides down
                // counts as a win.
                if (FirstAlive(b) == null) { r.Win = true; return r; }
                if (FirstAlive(a) == null) return r;
            }
            // Running out of rounds leaves Win false and counts as a loss.
            r.Lines.Add("回合用尽");
            return r;
        }

        /// <summary>
        /// Returns the actual damage from the i-th fighter of side to the first living foe, or 0 if
        /// that slot is missing, the fighter is dead, or no foe is alive.
        /// </summary>
        private static double Strike(List<Fighter> side, int i, List<Fighter> foes, List<string> deaths, double factor)
        {
            if (i >= side.Count || side[i].Hp <= 0) return 0;
            var target = FirstAlive(foes);
            if (target == null) return 0;
            return Hit(target, Damage(side[i], target) * factor, deaths);
        }
    }
}
