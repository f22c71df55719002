/*
 * Trains, promotes, marches and fights a player's troops, each held in per-slot arrays and moved
 * between home troops, a training job, a march and a healing batch. Train, Promote and StartMarch
 * validate through Check methods, which return an error string or null, then take the resources
 * and home troops at once and record a timed job or march. On arrival, one of the Resolve methods
 * sets the march's Survivors, ReturnAt and Fought flag and files a report. ProcessEvents later
 * puts troops and loot back home once their times pass, and NextEvent gives the next time worth
 * stopping at.
 */
using System;
using System.Collections.Generic;

namespace MyGame.Shared;

/// <summary>Troop training, marching and combat. Troops live in exactly one place
/// at a time — home troops, marching troops or healing troops — so totals are conserved
/// through every transition.</summary>
public static class ArmyLogic
{
    // --- Training ---

    /// <summary>Seconds to train, shortened by the research centre.</summary>
    public static long TrainTime(PlayerState s, int count, int campLevel, int tier) => Math.Max(1, (long)Math.Round(TroopConfig.TrainSeconds(count, campLevel, tier) * (1 - TechLogic.Bonus(s, TechType.TrainSpeed))));

    /// <summary>Promoting takes the time difference between the two tiers.</summary>
    public static long PromoteTime(PlayerState s, int count, int campLevel, int fromTier, int toTier) => Math.Max(1, TrainTime(s, count, campLevel, toTier) - TrainTime(s, count, campLevel, fromTier));

    /// <summary>The promotion fee — the gap in unit cost between tiers.</summary>
    public static Cost PromoteCost(TroopType t, int fromTier, int toTier, int count)
    {
        // Unit costs are rounded per tier before subtracting: a Lancer at T1 costs Food 12, Wood
        // 6, Iron 1, and at T2 (×1.6) Food 19, Wood 10, Iron 2, so each promotion costs Food 7,
        // Wood 4, Iron 1, multiplied by count.
        var to = TroopConfig.UnitCost(t, toTier);
        var from = TroopConfig.UnitCost(t, fromTier);
        return TroopConfig.Times(new Cost { Food = to.Food - from.Food, Wood = to.Wood - from.Wood, Coal = to.Coal - from.Coal, Iron = to.Iron - from.Iron }, count);
    }

    /// <summary>Brings a saved state up to the current slot layout.</summary>
    public static void Normalize(PlayerState s)
    {
        // Pads every troop array to SlotCount, since later code indexes them up to that length;
        // Healing and March may be null and are skipped.
        s.Troops = TroopConfig.Normalize(s.Troops);
        s.Wounded = TroopConfig.Normalize(s.Wounded);
        if (s.Healing != null) s.Healing.Troops = TroopConfig.Normalize(s.Healing.Troops);
        if (s.March != null)
        {
            s.March.Troops = TroopConfig.Normalize(s.March.Troops);
            s.March.Survivors = TroopConfig.Normalize(s.March.Survivors);
        }
    }

    /// <summary>
    /// The research bonus removes a fraction of the base march seconds; the result is rounded and
    /// never below 1.
    /// </summary>
    public static long MarchTime(PlayerState s, double distance)
        => Math.Max(1, (long)Math.Round(WorldConfig.MarchSeconds(distance) * (1 - TechLogic.Bonus(s, TechType.MarchSpeed))));

    /// <summary>
    /// Returns the first building of the matching camp type whose level is above zero; null means
    /// no usable camp, which CheckCamp reports as an error.
    /// </summary>
    public static Building CampOf(PlayerState s, TroopType t)
    {
        var type = TroopConfig.Camp(t);
        foreach (var b in s.Buildings) if (b.Type == type && b.Level > 0) return b;
        return null;
    }

    /// <summary>
    /// CheckCamp rejects an order while this returns a job, so each troop type has at most one
    /// training or promotion job at a time.
    /// </summary>
    public static TrainJob JobOf(PlayerState s, TroopType t)
    {
        foreach (var j in s.Training) if (j.Type == t) return j;
        return null;
    }

    /// <summary>Troop stat bonuses from research and from assigned heroes.</summary>
    public static void ArmyBonus(PlayerState s, bool vsMonster, out double atk, out double def, out double hp)
    {
        // Research bonuses are the base; each hero on the team then adds Atk/500, Def/500 and
        // Hp/5000 of its stats, so a hero with 250 attack adds 0.5 to atk. Team ids with no hero
        // are skipped.
        atk = TechLogic.Bonus(s, TechType.TroopAttack);
        def = TechLogic.Bonus(s, TechType.TroopDefense);
        hp = TechLogic.Bonus(s, TechType.TroopHealth);
        foreach (int id in s.Team)
        {
            var h = HeroLogic.Find(s, id);
            if (h == null) continue;
            var f = HeroConfig.Stats(h);
            atk += f.Atk / 500.0;
            def += f.Def / 500.0;
            hp += f.Hp / 5000.0;
            var skill = SkillConfig.Expedition(id);
            if (skill == null) continue;
            double v = skill.Value(SkillConfig.Level(h));
            // Skill kinds not listed here, such as GatherSpeed, add nothing to combat stats;
            // HuntAttack counts only when fighting a monster.
            switch (skill.Kind)
            {
                case ExpeditionSkillKind.Attack: atk += v; break;
                case ExpeditionSkillKind.Defense: def += v; break;
                case ExpeditionSkillKind.Health: hp += v; break;
                case ExpeditionSkillKind.AllStats: atk += v; def += v; hp += v; break;
                case ExpeditionSkillKind.HuntAttack: if (vsMonster) atk += v; break;
            }
        }
    }

    /// <summary>All of an army's troops as boosted squads, one per occupied slot.</summary>
    public static List<Squad> Army(int[] troops, double atkB, double defB, double hpB)
    {
        // Squads are added type by type, then tier by tier. Front and Absorb take this order as
        // the line of battle.
        var r = new List<Squad>();
        for (int t = 0; t < TroopConfig.TypeCount; t++)
            for (int tier = 1; tier <= TroopConfig.MaxTier; tier++)
            {
                int slot = TroopConfig.Slot((TroopType)t, tier);
                // Empty slots are skipped, and so are slots past the end of a short array.
                if (slot >= troops.Length || troops[slot] <= 0) continue;
                var s = TroopConfig.Unit(slot);
                s.Count = troops[slot];
                // Bonuses multiply the tier-scaled stats: a T2 Lancer has 14 × 1.5 = 21 attack,
                // and with atkB 0.2 that becomes 25.2.
                s.Atk *= 1 + atkB;
                s.Def *= 1 + defB;
                s.Hp *= 1 + hpB;
                r.Add(s);
            }
        return r;
    }

    /// <summary>Gathering speed granted by assigned heroes' expedition skills.</summary>
    public static double TeamGatherBonus(PlayerState s)
    {
        // Only GatherSpeed skills count here, and only for team ids that resolve to a hero.
        double g = 0;
        foreach (int id in s.Team)
        {
            var h = HeroLogic.Find(s, id);
            var skill = SkillConfig.Expedition(id);
            if (h != null && skill != null && skill.Kind == ExpeditionSkillKind.GatherSpeed) g += skill.Value(SkillConfig.Level(h));
        }
        return g;
    }

    public static double ArmyPower(PlayerState s, int[] troops, bool vsMonster)
    {
        // Applies the same bonuses a march would use, then sums each squad's Power.
        ArmyBonus(s, vsMonster, out double atk, out double def, out double hp);
        double sum = 0;
        foreach (var sq in Army(troops, atk, def, hp)) sum += TroopConfig.Power(sq);
        return sum;
    }

    /// <summary>Soonest timed army event: training jobs, an awaited march return, a healing
    /// batch. Returns <paramref name="end"/> when there is nothing in between.</summary>
    public static long NextEvent(PlayerState s, long end)
    {
        // Each candidate replaces end only if it lies strictly after LastTick and before end. A
        // march's ReturnAt counts only once a Resolve method has set Fought.
        foreach (var j in s.Training) end = Earlier(s, j.FinishAt, end);
        if (s.March != null && s.March.Fought) end = Earlier(s, s.March.ReturnAt, end);
        if (s.Healing != null) end = Earlier(s, s.Healing.FinishAt, end);
        return end;
    }

    static long Earlier(PlayerState s, long t, long end) => t > s.LastTick && t < end ? t : end;

    /// <summary>Timed army events: finished training, finished healing, and a march whose
    /// battle has been fought returning home (its troops and loot only applied on arrival).</summary>
    public static void ProcessEvents(PlayerState s, long t)
    {
        // Loops backward so RemoveAt does not skip the next job. A promotion job stores its target
        // tier in Tier, so promoted units land in the higher slot. Tier is raised to at least 1
        // before slotting.
        for (int i = s.Training.Count - 1; i >= 0; i--)
        {
            var j = s.Training[i];
            if (j.FinishAt <= t) { s.Troops[TroopConfig.Slot(j.Type, Math.Max(1, j.Tier))] += j.Count; s.Training.RemoveAt(i); }
        }
        // A finished healing batch returns whole to the home troops.
        if (s.Healing != null && s.Healing.FinishAt <= t)
        {
            for (int i = 0; i < TroopConfig.SlotCount; i++) s.Troops[i] += s.Healing.Troops[i];
            s.Healing = null;
        }
        var m = s.March;
        // A march contributes only after its battle is resolved and its return time has passed;
        // until then its troops stay out.
        if (m == null || !m.Fought || m.ReturnAt > t) return;
        for (int i = 0; i < TroopConfig.SlotCount; i++) s.Troops[i] += m.Survivors[i];
        Cost loot = new();
        // Gathering pays the gathered amount of its resource, PvP pays its Plunder, and a won
        // monster fight pays level loot plus hero xp. Any other outcome returns troops with empty
        // loot.
        if (m.Gather) WorldConfig.Add(loot, m.ResType, m.Gathered);
        else if (m.Pvp) loot = m.Plunder;
        else if (m.Won) { loot = TroopConfig.Loot(m.MonsterLevel); s.HeroXp += TroopConfig.LootXp(m.MonsterLevel); }
        s.Food += loot.Food; s.Wood += loot.Wood; s.Coal += loot.Coal; s.Iron += loot.Iron;
        s.March = null;
    }

    /// <summary>One-way travel time — arrival minus departure, which keeps bonuses applied.</summary>
    public static long Travel(March m) => m.DepartAt > 0 ? m.ArriveAt - m.DepartAt : 0;

    /// <summary>
    /// Reports are kept newest first; inserting beyond MaxReports drops the oldest.
    /// </summary>
    public static void AddReport(PlayerState s, MarchReport r)
    {
        s.Reports.Insert(0, r);
        if (s.Reports.Count > TroopConfig.MaxReports) s.Reports.RemoveAt(s.Reports.Count - 1);
    }

    /// <summary>
    /// Used when nobody is lost: every dispatched troop comes back.
    /// </summary>
    static void SurvivorsAll(March m)
    {
        for (int i = 0; i < TroopConfig.SlotCount; i++) m.Survivors[i] = m.Troops[i];
    }

    /// <summary>Nothing there any more: the army comes straight back. Travel still applies —
    /// this is still "go there and come back", not a magic recall.</summary>
    public static void ResolveMissing(PlayerState s)
    {
        // The army turns back at arrival, so the whole trip lasts twice the one-way travel.
        var m = s.March;
        SurvivorsAll(m);
        m.Won = false;
        m.Fought = true;
        m.ReturnAt = m.ArriveAt + Travel(m);
        var r = new MarchReport { Title = "(" + m.TargetX + "," + m.TargetY + ") 目标已消失", Time = m.ArriveAt };
        r.Sent = (int[])m.Troops.Clone();
        r.Lines.Add("到达时目标已经不在了，部队返回。");
        AddReport(s, r);
    }

    /// <summary>Gathers from the pool's remaining stock; returns how much was taken so the
    /// pool can be reduced. Returning takes as long as going.</summary>
    public static double ResolveGather(PlayerState s, double available)
    {
        // The amount taken is capped by both the pool and the army's carrying load, then floored.
        // Gathering time is that amount divided by the army's boosted rate, rounded up. The return
        // time adds gathering seconds to the one-way travel.
        var m = s.March;
        int men = 0;
        foreach (int n in m.Troops) men += n;
        double take = Math.Floor(Math.Min(available, men * WorldConfig.LoadPerTroop));
        double perSecond = men * WorldConfig.GatherPerTroopPerSecond * (1 + TechLogic.Bonus(s, TechType.GatherSpeed) + m.GatherBonus);
        long sec = (long)Math.Ceiling(take / perSecond);
        SurvivorsAll(m);
        m.Gathered = take;
        m.Won = true;
        // Counted at arrival, while the resources themselves reach the city only on return.
        TaskLogic.Bump(s, StatType.Gathers, 1, m.ArriveAt);
        m.Fought = true;
        m.ReturnAt = m.ArriveAt + sec + Travel(m);
        var r = new MarchReport { Title = "采集 Lv." + m.MonsterLevel + " " + WorldConfig.ResName(m.ResType) + " (" + m.TargetX + "," + m.TargetY + ")", MonsterLevel = m.MonsterLevel, Won = true, Time = m.ArriveAt };
        r.Sent = (int[])m.Troops.Clone();
        WorldConfig.Add(r.Loot, m.ResType, take);
        r.Lines.Add("采集 " + WorldConfig.ResName(m.ResType) + " " + take + "，用时 " + sec + " 秒");
        AddReport(s, r);
        return take;
    }

    /// <summary>Fight a monster; returns whether it was won.</summary>
    public static bool ResolveMonster(PlayerState s)
    {
        // Fight changes the Count of these squads in place, so afterwards they hold the survivors,
        // rounded to whole troops per slot.
        var m = s.March;
        var atk = Army(m.Troops, m.AtkBonus, m.DefBonus, m.HpBonus);
        var def = new List<Squad> { TroopConfig.Monster(m.MonsterLevel) };
        var r = new MarchReport { Title = "Lv." + m.MonsterLevel + " " + TroopConfig.MonsterName(m.MonsterLevel) + " (" + m.TargetX + "," + m.TargetY + ")", MonsterLevel = m.MonsterLevel, Time = m.ArriveAt };
        r.Won = Fight(atk, def, r.Lines);
        foreach (var sq in atk) m.Survivors[sq.Slot] = (int)Math.Round(sq.Count);
        for (int i = 0; i < TroopConfig.SlotCount; i++)
        {
            r.Sent[i] = m.Troops[i];
            r.Lost[i] = m.Troops[i] - m.Survivors[i];
        }
        // Loot is only recorded here; ProcessEvents pays it on return. HighestMonster rises now,
        // which lets StartMarch accept the next level at once.
        if (r.Won)
        {
            r.Loot = TroopConfig.Loot(m.MonsterLevel);
            r.LootXp = TroopConfig.LootXp(m.MonsterLevel);
            s.HighestMonster = Math.Max(s.HighestMonster, m.MonsterLevel);
            TaskLogic.Bump(s, StatType.MonstersKilled, 1, m.ArriveAt);
        }
        m.Won = r.Won;
        m.Fought = true;
        m.ReturnAt = m.ArriveAt + Travel(m);
        AddReport(s, r);
        return r.Won;
    }

    // --- Combat ---

    static double Total(List<Squad> side)
    {
        double n = 0;
        foreach (var sq in side) n += sq.Count;
        return n;
    }

    /// <summary>
    /// Returns the first squad still standing in list order, or null once the side is wiped out.
    /// </summary>
    public static Squad Front(List<Squad> side)
    {
        foreach (var sq in side) if (sq.Count > 0) return sq;
        return null;
    }

    /// <summary>One round's damage from a side on the target squad.</summary>
    static double Volley(List<Squad> attackers, Squad target)
    {
        // Every attacker hits the single front target. Per squad, damage is count × atk × counter
        // × atk / (atk + target def): 100 troops with 14 attack against defense 15, with no
        // counter, deal 100 × 14 × 14 / 29 ≈ 675.9.
        double dmg = 0;
        foreach (var sq in attackers)
        {
            if (sq.Count <= 0) continue;
            double mult = TroopConfig.Counter(sq.Type, target.Type);
            dmg += sq.Count * sq.Atk * mult * sq.Atk / (sq.Atk + target.Def);
        }
        return dmg;
    }

    /// <summary>Kills from the front; overkill carries into the next unit.</summary>
    static double Absorb(List<Squad> side, double dmg)
    {
        // Damage fills squads in order, each unit soaking its Hp. For example, 675.9 damage
        // against 20 units of 30 Hp kills all 20 and carries 75.9 into the next squad. A squad
        // left below 0.5 counts as fully killed, and that remainder's Hp is charged to the damage
        // as well.
        double killed = 0;
        foreach (var sq in side)
        {
            if (dmg <= 0) break;
            if (sq.Count <= 0) continue;
            double k = Math.Min(sq.Count, dmg / sq.Hp);
            sq.Count -= k;
            if (sq.Count < 0.5) { k += sq.Count; sq.Count = 0; }
            dmg -= k * sq.Hp;
            killed += k;
        }
        return killed;
    }

    public static bool Fight(List<Squad> a, List<Squad> b, List<string> lines)
    {
        // Both volleys are computed before either side takes losses, so each round is
        // simultaneous. The defender is checked first, which means mutual destruction counts as a
        // win. Running out of rounds counts as a loss.
        for (int i = 1; i <= TroopConfig.MaxBattleRounds; i++)
        {
            double da = Volley(a, Front(b)), db = Volley(b, Front(a));
            double ka = Absorb(b, da), kb = Absorb(a, db);
            lines.Add("第" + i + "回合：击杀 " + Math.Round(ka) + "，损失 " + Math.Round(kb));
            if (Front(b) == null) { lines.Add("胜利！"); return true; }
            if (Front(a) == null) { lines.Add("全军覆没…"); return false; }
        }
        lines.Add("回合用尽，撤退（敌方剩余 " + Math.Round(Total(b)) + "）");
        return false;
    }

    // --- Orders ---

    /// <summary>Checks shared by training and promotion: camp built and idle, tier unlocked,
    /// batch size in range. Returns an error message or null.</summary>
    static string CheckCamp(PlayerState s, TroopType t, int tier, int count)
    {
        // Checks run in order, so the first failure wins: camp built, no job running, tier in
        // range, tier unlocked, batch size.
        var camp = CampOf(s, t);
        if (camp == null) return "需要先建造" + GameConfig.Name(TroopConfig.Camp(t));
        if (JobOf(s, t) != null) return "正在训练中";
        if (tier < 1 || tier > TroopConfig.MaxTier) return "阶级无效";
        // A camp of level L trains up to tier (L+1)/2: level 3 allows T2, and T3 needs level 2×3−1
        // = 5.
        if (tier > TroopConfig.MaxTierFor(camp.Level)) return "T" + tier + " 需要兵营 " + TroopConfig.UnlockCampLevel(tier) + " 级";
        if (count < 1) return "数量无效";
        // Batch limit is 50 per camp level, so a level 4 camp allows 200.
        if (count > TroopConfig.MaxBatch(camp.Level)) return "每批最多 " + TroopConfig.MaxBatch(camp.Level);
        return null;
    }

    public static string CheckTrain(PlayerState s, TroopType t, int tier, int count)
    {
        string err = CheckCamp(s, t, tier, count);
        if (err != null) return err;
        if (!GameLogic.CanAfford(s, TroopConfig.Times(TroopConfig.UnitCost(t, tier), count))) return "资源不足";
        return null;
    }

    public static string Train(PlayerState s, TroopType t, int tier, int count, long now)
    {
        // Out-of-range values are rejected first, because Camp and Name would otherwise map any
        // unknown type to the infantry branch.
        if ((int)t < 0 || (int)t >= TroopConfig.TypeCount) return "兵种无效";
        string err = CheckTrain(s, t, tier, count);
        if (err != null) return err;
        GameLogic.Pay(s, TroopConfig.Times(TroopConfig.UnitCost(t, tier), count));
        // Training time uses the camp's level at the moment of ordering.
        s.Training.Add(new TrainJob { Type = t, Tier = tier, Count = count, FinishAt = now + TrainTime(s, count, CampOf(s, t).Level, tier) });
        TaskLogic.Bump(s, StatType.Trained, count, now);
        return null;
    }

    public static string CheckPromote(PlayerState s, TroopType t, int toTier, int count)
    {
        // Tier 1 has no tier below it. The count must come from home troops one tier down.
        if (toTier < 2) return "T1 不能晋升";
        string err = CheckCamp(s, t, toTier, count);
        if (err != null) return err;
        if (count > s.Troops[TroopConfig.Slot(t, toTier - 1)]) return "T" + (toTier - 1) + " " + TroopConfig.Name(t) + "不够";
        if (!GameLogic.CanAfford(s, PromoteCost(t, toTier - 1, toTier, count))) return "资源不足";
        return null;
    }

    /// <summary>Promotes units one tier up; they leave the home troops until the job finishes.</summary>
    public static string Promote(PlayerState s, TroopType t, int toTier, int count, long now)
    {
        if ((int)t < 0 || (int)t >= TroopConfig.TypeCount) return "兵种无效";
        string err = CheckPromote(s, t, toTier, count);
        if (err != null) return err;
        GameLogic.Pay(s, PromoteCost(t, toTier - 1, toTier, count));
        // Units leave the lower slot now and reappear in the higher slot only when ProcessEvents
        // finishes the job.
        s.Troops[TroopConfig.Slot(t, toTier - 1)] -= count;
        s.Training.Add(new TrainJob { Type = t, Tier = toTier, FromTier = toTier - 1, Count = count, FinishAt = now + PromoteTime(s, count, CampOf(s, t).Level, toTier - 1, toTier) });
        return null;
    }

    /// <summary>Validates a per-slot troop selection against what is at home.</summary>
    public static string CheckTroops(PlayerState s, int[] troops)
    {
        // The selection must have exactly SlotCount entries, each between zero and what is at
        // home, and must include at least one troop.
        if (troops == null || troops.Length != TroopConfig.SlotCount) return "兵力无效（请更新客户端）";
        int total = 0;
        for (int i = 0; i < TroopConfig.SlotCount; i++)
        {
            if (troops[i] < 0 || troops[i] > s.Troops[i]) return TroopConfig.SlotName(i) + "不够";
            total += troops[i];
        }
        return total != 0 ? null : "请选择出征的士兵";
    }

    /// <summary>Sends troops out toward a target; they leave the home troops at once.</summary>
    public static string StartMarch(PlayerState s, WorldObject target, int[] troops, long now)
    {
        // Only one march can be out at once.
        if (s.March != null) return "部队还在外面";
        if (target == null) return "目标无效";
        // An empty tile with no owner is not a target. A monster may be at most one level above
        // the highest one defeated.
        if (target.Kind == TileKind.Empty && target.OwnerId == 0) return "目标无效";
        if (target.Kind == TileKind.Monster && target.Level > s.HighestMonster + 1) return "先打败 " + (s.HighestMonster + 1) + " 级野怪";
        string err = CheckTroops(s, troops);
        if (err != null) return err;
        var m = new March
        {
            TargetId = target.Id, TargetX = target.X, TargetY = target.Y,
            Gather = target.Kind == TileKind.Resource, MonsterLevel = target.Level, ResType = target.Res,
            Pvp = target.Kind == TileKind.City, DefenderId = target.OwnerId, DefenderName = target.OwnerName, DepartAt = now,
        };
        // Bonuses are fixed at departure and stored on the march, so team or research changes
        // during the trip have no effect on it.
        ArmyBonus(s, target.Kind == TileKind.Monster, out m.AtkBonus, out m.DefBonus, out m.HpBonus);
        m.GatherBonus = TeamGatherBonus(s);
        // Troops move from home to the march here, keeping the total constant.
        for (int i = 0; i < TroopConfig.SlotCount; i++)
        {
            m.Troops[i] = troops[i];
            s.Troops[i] -= troops[i];
        }
        // ArriveAt − DepartAt later serves as the one-way travel for the return trip.
        m.ArriveAt = now + MarchTime(s, WorldConfig.Distance(s.CityX, s.CityY, target.X, target.Y));
        s.March = m;
        return null;
    }
}
