/*
 * Resolves attacks on player cities and runs the infirmary that takes in part of each side's
 * losses. FightCity fights the given attacking troops against the defender's garrison and writes
 * the defender's survivors, wounded and plundered resources back into the defender's state. It
 * also files the defender's report. Resolve wraps FightCity for a single march: it stores the
 * outcome on the attacker's march, sends the attacker's losses to the attacker's own infirmary and
 * files the attacker's report. Heal pays for all current wounded at once and moves them into one
 * HealJob. Waiting wounded and troops in that job both count against infirmary capacity.
 */
using System;
using System.Collections.Generic;

namespace MyGame.Shared
{
    // 玩家对玩家战斗与医院系统
    public static class PvpLogic
    {
        public static int Sum(int[] a) { int s = 0; foreach (int x in a) s += x; return s; }

        /// <summary>
        /// Returns the first infirmary with a level above zero, so a level-0 entry counts as not
        /// built and every capacity check then sees 0.
        /// </summary>
        public static Building Infirmary(PlayerState s)
        {
            foreach (Building b in s.Buildings)
                if (b.Type == BuildingType.Infirmary && b.Level > 0) return b;
            return null;
        }
        public static int Capacity(PlayerState s)
        {
            Building inf = Infirmary(s);
            // Capacity grows linearly: a level-3 infirmary holds three times InfirmaryPerLevel.
            return inf == null ? 0 : inf.Level * PvpConfig.InfirmaryPerLevel;
        }
        public static int Occupied(PlayerState s)
        {
            // Troops already in a HealJob still take beds, so starting a heal does not free space
            // for new wounded.
            return Sum(s.Wounded) + (s.Healing == null ? 0 : Sum(s.Healing.Troops));
        }

        // 战败伤亡里转伤兵的部分（医院满了的战死）；返回实际进医院的
        public static int[] Hospitalize(PlayerState s, int[] lost)
        {
            // Every slot starts at zero, so an early return means nobody was hospitalized and
            // callers count all losses as dead.
            int[] hurt = new int[TroopConfig.SlotCount];
            int need = Sum(lost);
            // Clamped at zero so an over-full infirmary yields no wounded instead of a negative
            // fraction.
            int free = Math.Max(0, Capacity(s) - Occupied(s));
            if (need == 0 || free == 0) return hurt;
            // One fraction is applied to every slot: lost {40,60,0} with 30 free beds gives frac
            // 0.3 and hurt {12,18,0}.
            double frac = Math.Min(1.0, free * 1.0 / need);
            for (int i = 0; i < hurt.Length; i++)
            {
                // Flooring each slot can leave the total below the free space: lost {5,5} at frac
                // 0.5 gives {2,2}, which is 4 and not 5.
                hurt[i] = (int)Math.Floor(lost[i] * frac);
                s.Wounded[i] += hurt[i];
            }
            return hurt;
        }

        /// <summary>
        /// Prices each slot's unit cost times count times HealCostFraction and sums them. Each
        /// resource is rounded up once at the end, so fractions from different slots add before the
        /// ceiling.
        /// </summary>
        public static Cost HealCost(int[] troops)
        {
            Cost c = new Cost();
            for (int i = 0; i < troops.Length; i++)
            {
                Cost u = TroopConfig.Times(TroopConfig.SlotCost(i), troops[i] * PvpConfig.HealCostFraction);
                c.Food += u.Food; c.Wood += u.Wood; c.Coal += u.Coal; c.Iron += u.Iron;
            }
            c.Food = Math.Ceiling(c.Food); c.Wood = Math.Ceiling(c.Wood); c.Coal = Math.Ceiling(c.Coal); c.Iron = Math.Ceiling(c.Iron);
            return c;
        }
        public static long HealSeconds(int total, int infirmaryLevel)
        {
            // Time per troop is divided by 1 + 0.25 × (level − 1): level 1 divides by 1 and level
            // 5 divides by 2, halving the time. The result is rounded up to whole seconds.
            return (long)Math.Ceiling(total * PvpConfig.HealSecondsPerTroop / (1.0 + 0.25 * (infirmaryLevel - 1)));
        }
        /// <summary>
        /// The first failing check decides the message, and null means the heal may start. Only one
        /// HealJob can run at a time.
        /// </summary>
        public static string CheckHeal(PlayerState s)
        {
            if (Infirmary(s) == null) return "需要先建造医院";
            if (s.Healing != null) return "正在治疗中";
            if (Sum(s.Wounded) == 0) return "没有伤兵";
            if (!GameLogic.CanAfford(s, HealCost(s.Wounded))) return "资源不足";
            return null;
        }
        public static string Heal(PlayerState s, long now)
        {
            string err = CheckHeal(s);
            if (err != null) return err;
            GameLogic.Pay(s, HealCost(s.Wounded));
            // FinishAt uses the infirmary level at the moment the heal starts; later upgrades do
            // not shorten a running job.
            s.Healing = new HealJob { Troops = (int[])s.Wounded.Clone(), FinishAt = now + HealSeconds(Sum(s.Wounded), Infirmary(s).Level) };
            // Wounded is swapped for a fresh empty array, so all wounded move into the job
            // together.
            s.Wounded = new int[TroopConfig.SlotCount];
            return null;
        }

        // 对城市的进攻校验
        public static string CheckAttack(PlayerState attacker, long attackerId, WorldObject city, bool sameAlliance)
        {
            // The attacker's own protection is checked before the target's, so a protected
            // attacker always gets that message first. The caller works out alliance membership.
            if (city.OwnerId == attackerId) return "不能攻击自己";
            if (PvpConfig.Protected(GameLogic.FurnaceLevel(attacker))) return "火炉 " + PvpConfig.ProtectedBelowFurnace + " 级后才能进攻玩家";
            if (PvpConfig.Protected(city.FurnaceLevel)) return "对方在新手保护中";
            if (sameAlliance) return "不能攻击盟友";
            return null;
        }

        // ---- 攻城战（集结战斗和单人进攻共用）----
        public class CityBattle
        {
            /// <summary>
            /// Won is from the attacker's side. Survivors and Lost are the attacker's per-slot
            /// counts, DefenderTroops and DefenderLost are garrison totals, and Lines is the battle
            /// log.
            /// </summary>
            public bool Won;
            public int DefenderTroops;
            public int DefenderLost;
            public int[] Survivors = new int[TroopConfig.SlotCount];
            public int[] Lost = new int[TroopConfig.SlotCount];
            public Cost Plunder = new Cost();
            public List<string> Lines = new List<string>();
        }

        /// <summary>
        /// Formats the per-slot array through TroopConfig.ByType as slash-separated counts.
        /// </summary>
        private static string Troops3(int[] t) { return string.Join("/", TroopConfig.ByType(t)); }
        private static string CostLine(Cost c) { return "食物 " + c.Food + " 木材 " + c.Wood + " 煤炭 " + c.Coal + " 钢铁 " + c.Iron; }

        // 打守城方，结果写进 def（兵、资源）并发防守战报。攻城只消灭守军，不会俘虏
        public static CityBattle FightCity(int[] troops, double atkB, double defB, double hpB,
            PlayerState def, string defenderReportTitle, long time)
        {
            CityBattle res = new CityBattle();
            List<Squad> att = ArmyLogic.Army(troops, atkB, defB, hpB);
            double dAtk, dDef, dHp; ArmyLogic.ArmyBonus(def, false, out dAtk, out dDef, out dHp);
            // The defender gets extra defense for each furnace level on top of its normal army
            // bonus.
            dDef += PvpConfig.DefBonusPerFurnaceLevel * GameLogic.FurnaceLevel(def);
            // Snapshot of the garrison before the fight; it gives the defender's losses and the
            // report's Sent.
            int[] dTroops = (int[])def.Troops.Clone();
            List<Squad> dArmy = ArmyLogic.Army(dTroops, dAtk, dDef, dHp);
            // With no defending squads there is no fight, and the attacker wins with its army as
            // built.
            if (dArmy.Count == 0)
            {
                res.Won = true;
                res.Lines.Add("城里没有守军，直接攻入！");
            }
            else res.Won = ArmyLogic.Fight(att, dArmy, res.Lines);

            int[] dLost = new int[TroopConfig.SlotCount], dSurvivors = new int[TroopConfig.SlotCount];
            // Squad counts are rounded back to whole troops. Slots with no squad stay 0 and so
            // count as fully lost.
            foreach (Squad s in att) res.Survivors[s.Slot] = (int)Math.Round(s.Count);
            foreach (Squad s in dArmy) dSurvivors[s.Slot] = (int)Math.Round(s.Count);
            for (int i = 0; i < TroopConfig.SlotCount; i++)
            {
                res.Lost[i] = troops[i] - res.Survivors[i];
                dLost[i] = dTroops[i] - dSurvivors[i];
            }
            // Survivors replace the garrison before Hospitalize adds part of the losses to
            // Wounded.
            def.Troops = dSurvivors;
            int[] hurt = Hospitalize(def, dLost);

            if (res.Won)
            {
                // Each resource keeps a reserve of ProtectedPerFurnaceLevel × furnace level, and
                // only PlunderFraction of the excess can be taken.
                double reserve = PvpConfig.ProtectedPerFurnaceLevel * GameLogic.FurnaceLevel(def);
                double[] have = new double[4] { def.Food, def.Wood, def.Coal, def.Iron };
                double[] take = new double[4];
                double takeSum = 0;
                for (int i = 0; i < 4; i++) { take[i] = Math.Max(0, have[i] - reserve) * PvpConfig.PlunderFraction; takeSum += take[i]; }
                // Carry capacity comes from the attacker's survivors only, so a costly win carries
                // less.
                double basket = Sum(res.Survivors) * WorldConfig.LoadPerTroop;
                // If the take exceeds capacity, all four scale by one factor: takes
                // {400,300,200,100} with capacity 500 give k 0.5 and then {200,150,100,50}.
                double k = takeSum > basket ? basket / takeSum : 1;
                for (int i = 0; i < 4; i++) take[i] = Math.Floor(take[i] * k);
                def.Food -= take[0]; def.Wood -= take[1]; def.Coal -= take[2]; def.Iron -= take[3];
                res.Plunder = new Cost { Food = take[0], Wood = take[1], Coal = take[2], Iron = take[3] };
            }

            res.DefenderTroops = Sum(dTroops);
            res.DefenderLost = Sum(dLost);
            MarchReport report = new MarchReport
            {
                Title = defenderReportTitle, Won = !res.Won, Sent = dTroops, Lost = dLost, Time = time
            };
            report.Lines.Add("进攻方派出 " + Sum(troops) + "，损失 " + Sum(res.Lost));
            report.Lines.Add("我方伤兵 " + Troops3(hurt) + "（医院满了的战死）");
            // Dead defenders are losses minus those hospitalized.
            report.Lines.Add(res.Won ? "防守失败，被抢走：" + CostLine(res.Plunder) : "防守成功！伤兵 " + Sum(hurt) + "，战死 " + (Sum(dLost) - Sum(hurt)));
            ArmyLogic.AddReport(def, report);
            return res;
        }

        // 单人进攻：march 已经过了 ArriveAt 时间点（守军未动过）
        public static void Resolve(PlayerState att, string attackerName, PlayerState def)
        {
            // att.March must be set and is read as already at ArriveAt, which is also used as the
            // battle time.
            March m = att.March;
            CityBattle r = FightCity(m.Troops, m.AtkBonus, m.DefBonus, m.HpBonus, def, "被「" + attackerName + "」进攻", m.ArriveAt);
            m.Survivors = r.Survivors;
            // Plunder is only stored on the march here and is not added to the attacker's
            // resources.
            m.Plunder = r.Plunder;
            m.Won = r.Won;
            m.Fought = true;
            // The return trip starts at arrival time, not at the current time.
            m.ReturnAt = m.ArriveAt + ArmyLogic.Travel(m);
            // The attacker's losses go to the attacker's own infirmary under the same capacity
            // rule as the defender's.
            int[] hurt = Hospitalize(att, r.Lost);

            MarchReport report = new MarchReport
            {
                Title = "进攻「" + m.DefenderName + "」(" + m.TargetX + "," + m.TargetY + ")",
                Won = r.Won, Sent = (int[])m.Troops.Clone(), Lost = r.Lost, Loot = m.Plunder, Time = m.ArriveAt,
            };
            report.Lines.AddRange(r.Lines);
            report.Lines.Add("守军 " + r.DefenderTroops + "，消灭 " + r.DefenderLost + "；我方伤兵 " + Sum(hurt) + "，战死 " + (Sum(r.Lost) - Sum(hurt)));
            ArmyLogic.AddReport(att, report);
        }
    }
}
