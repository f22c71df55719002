/*
 * Holds rally state and settles rally outcomes for each member. Commit turns one player's troops
 * into a march bound to a rally and its shared ArriveAt. FightMonster fights the rally's combined
 * troops, using the leader's bonuses, against one monster squad. Split divides a combined survivor
 * array among Members in list order, producing per-member arrays that match ApplyToMember's
 * survivors parameter. ApplyToMember and Abort each settle one member's march once, and their
 * guards skip marches that already fought or belong to another rally.
 */
using System;
using System.Collections.Generic;

namespace MyGame.Shared
{
    // 集结：一个队长先发起，其他人在集结期内决定是否跟随加入，到点一起合兵，打野怪/打城。
    // 服务端：Rally（权威状态） + RallyLogic（结算 + 把战果分摊给各成员的单人 march）
    public class RallyMember
    {
        /// <summary>
        /// Troops is per-slot and holds what this member contributed, which Split uses as that
        /// member's share.
        /// </summary>
        public long Uid;
        public string Name;
        public int[] Troops = new int[TroopConfig.SlotCount];
    }

    public class Rally
    {
        public int Id;
        public long LeaderUid;
        public string LeaderName;
        public int TargetId;              // 资源点 / 城市的 WorldObject.Id；野怪用 -1
        public TileKind TargetKind;
        public int TargetX, TargetY;
        public string TargetName;
        public int MonsterLevel;
        public long DefenderId;           // 城市目标才有
        /// <summary>
        /// Every member's march uses ArriveAt, and the return leg takes ArriveAt − LaunchAt again.
        /// </summary>
        public long LaunchAt, ArriveAt;
        public double AtkBonus, DefBonus, HpBonus;   // 队长的增幅，全队共用
        public List<RallyMember> Members = new List<RallyMember>();
    }

    public static class RallyLogic
    {
        // 提交兵力给 s 这个集结（含队长第一次出兵）。返回 null 或原因
        public static string Commit(PlayerState s, Rally r, int[] troops, long now)
        {
            // A player has one march slot, so a player with troops out cannot join.
            if (s.March != null) return "部队还在外面";
            string err = ArmyLogic.CheckTroops(s, troops);
            if (err != null) return err;
            // Commit only reads r; it changes only the player's state and does not touch Members.
            March m = new March
            {
                Rally = true, RallyId = r.Id, TargetId = r.TargetId,
                TargetX = r.TargetX, TargetY = r.TargetY, MonsterLevel = r.MonsterLevel,
                Pvp = r.TargetKind == TileKind.City, DefenderId = r.DefenderId, DefenderName = r.TargetName,
                DepartAt = now, ArriveAt = r.ArriveAt,
            };
            // Troops leave the city as soon as they are committed, whatever the time until
            // ArriveAt.
            for (int i = 0; i < TroopConfig.SlotCount; i++) { m.Troops[i] = troops[i]; s.Troops[i] -= troops[i]; }
            s.March = m;
            return null;
        }

        // 全队兵力合计（顺带规整每个成员的兵力数组）
        public static int[] TotalTroops(Rally r)
        {
            int[] t = new int[TroopConfig.SlotCount];
            foreach (RallyMember m in r.Members)
            {
                // Replaces each member's array in place, so later per-slot indexing in Split sees
                // normalized arrays.
                m.Troops = TroopConfig.Normalize(m.Troops);
                for (int i = 0; i < t.Length; i++) t[i] += m.Troops[i];
            }
            return t;
        }

        // 把存活兵按比例分回每个成员（损失按出兵比例摊）。返回每人的存活数组
        public static List<int[]> Split(Rally r, int[] survivors)
        {
            int[] total = TotalTroops(r);
            List<int[]> each = new List<int[]>();
            foreach (RallyMember m in r.Members) each.Add(new int[TroopConfig.SlotCount]);
            for (int s = 0; s < TroopConfig.SlotCount; s++)
            {
                // A slot nobody sent stays zero for every member.
                if (total[s] == 0) continue;
                int given = 0;
                for (int i = 0; i < r.Members.Count; i++)
                {
                    // Each share is floored: 5 survivors split between members who sent 3 and 4
                    // (total 7) gives 2 and 2.
                    each[i][s] = (int)Math.Floor(survivors[s] * 1.0 * r.Members[i].Troops[s] / total[s]);
                    given += each[i][s];
                }
                // 余数（舍去的零头）按成员顺序补给还有余量的人，保证总数一致
                for (int i = 0; i < r.Members.Count && given < survivors[s]; i++)
                    if (each[i][s] < r.Members[i].Troops[s]) { each[i][s]++; given++; }
            }
            // List positions match Members order.
            return each;
        }

        // 打野怪：返回战胜与否；survivors 为总存活兵
        public static bool FightMonster(Rally r, List<string> lines, out int[] survivors)
        {
            List<Squad> army = ArmyLogic.Army(TotalTroops(r), r.AtkBonus, r.DefBonus, r.HpBonus);
            // The monster is a single squad built from MonsterLevel.
            List<Squad> monster = new List<Squad> { TroopConfig.Monster(r.MonsterLevel) };
            bool won = ArmyLogic.Fight(army, monster, lines);
            survivors = new int[TroopConfig.SlotCount];
            // Rounded per slot; slots without a squad stay zero.
            foreach (Squad s in army) survivors[s.Slot] = (int)Math.Round(s.Count);
            return won;
        }

        // 分别给每个成员写入 march.Survivors/Fought，并回发战报（野怪获胜会进他自己的统计）
        public static void ApplyToMember(PlayerState s, Rally r, int[] survivors, bool won, Cost plunder, List<string> lines, long time)
        {
            March m = s.March;
            // The guard makes a repeat call for the same member do nothing once Fought is set.
            if (m == null || !m.Rally || m.RallyId != r.Id || m.Fought) return;
            int[] lost = new int[TroopConfig.SlotCount];
            // survivors must be this member's own share, such as a Split entry, or losses come out
            // wrong.
            for (int i = 0; i < TroopConfig.SlotCount; i++) lost[i] = m.Troops[i] - survivors[i];
            m.Survivors = survivors;
            m.Won = won;
            m.Fought = true;
            // The return time is the same for every member: arrival plus the length of the outward
            // leg.
            m.ReturnAt = r.ArriveAt + (r.ArriveAt - r.LaunchAt);
            MarchReport report = new MarchReport
            {
                Won = won, Sent = (int[])m.Troops.Clone(), Lost = lost, Time = time,
            };
            int[] hurt = new int[TroopConfig.SlotCount];
            if (r.TargetKind == TileKind.City)
            {
                // The same plunder object goes on both the march and the report.
                m.Plunder = plunder;
                report.Loot = plunder;
                // Only city rallies send losses to the member's infirmary; monster rallies have
                // none, so hurt stays zero.
                hurt = PvpLogic.Hospitalize(s, lost);
                report.Title = "集结进攻「" + r.TargetName + "」(" + r.TargetX + "," + r.TargetY + ")";
            }
            else
            {
                report.Title = "集结 Lv." + r.MonsterLevel + " " + TroopConfig.MonsterName(r.MonsterLevel) + " (" + r.TargetX + "," + r.TargetY + ")";
                report.MonsterLevel = r.MonsterLevel;
                // Only a win over a monster adds loot and XP to the report, raises HighestMonster
                // and bumps the monster-kill stat.
                if (won)
                {
                    report.Loot = TroopConfig.Loot(r.MonsterLevel);
                    report.LootXp = TroopConfig.LootXp(r.MonsterLevel);
                    s.HighestMonster = Math.Max(s.HighestMonster, r.MonsterLevel);
                    TaskLogic.Bump(s, StatType.MonstersKilled, 1, time);
                }
            }
            report.Lines.AddRange(lines);
            int loss = PvpLogic.Sum(lost), hLoss = PvpLogic.Sum(hurt);
            // TotalTroops is called again here, which also re-normalizes member arrays.
            report.Lines.Add("队长 " + r.LeaderName + "，" + r.Members.Count + " 人参加，总兵力 " + PvpLogic.Sum(TotalTroops(r))
                + "；你损失 " + loss + (hLoss > 0 ? "（伤兵 " + hLoss + "）" : ""));
            ArmyLogic.AddReport(s, report);
        }

        // 集结被撤销/放弃：成员城市若有这个 rally 的出征，直接退（兵原路带回）
        public static void Abort(PlayerState s, int rallyId, string why, long now)
        {
            March m = s.March;
            // Uses the same guard as ApplyToMember, so a march that already fought is not aborted.
            if (m == null || !m.Rally || m.RallyId != rallyId || m.Fought) return;
            // Every troop that left comes back, and ReturnAt = now makes the return immediate.
            m.Survivors = (int[])m.Troops.Clone();
            m.Won = false;
            m.Fought = true;
            m.ReturnAt = now;
            MarchReport report = new MarchReport
            {
                Title = "集结 (" + m.TargetX + "," + m.TargetY + ")", Sent = (int[])m.Troops.Clone(), Time = now,
            };
            report.Lines.Add(why);
            ArmyLogic.AddReport(s, report);
        }
    }
}
