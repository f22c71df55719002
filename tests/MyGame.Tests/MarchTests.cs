/*
 * Tests for the steps run when a march or rally reaches its target. Each one starts the march,
 * ticks the player to ArriveAt, and calls the matching resolve method directly. It then ticks to
 * ReturnAt and checks troops, loot, stats and reports at home. Army and Send give every test the
 * same small setup, and the PvP and rally tests resolve two or three player states against each
 * other. The rank values of a new player are checked last.
 */
using System.Collections.Generic;
using MyGame.Shared;
using Xunit;
using static MyGame.Tests.GameRulesTests;

namespace MyGame.Tests
{
    // 行军、攻城、集结、排行：服务器在到达时刻调用的那几步
    public class MarchTests
    {
        /// <summary>
        /// Builds a new player with a placed city at (10,10), the given T1 infantry in slot 0, and
        /// Buildings[0], the furnace, set to the given level.
        /// </summary>
        static PlayerState Army(int infantry, int furnace = 1)
        {
            var s = GameLogic.NewPlayer(T0);
            s.CityPlaced = true;
            s.CityX = 10;
            s.CityY = 10;
            s.Troops[0] = infantry;
            s.Buildings[0].Level = furnace;
            return s;
        }

        /// <summary>
        /// A troop array of the full SlotCount length with only T1 infantry set; a shorter array is
        /// refused as coming from an outdated client.
        /// </summary>
        static int[] Send(int infantry)
        {
            var t = new int[TroopConfig.SlotCount];
            t[0] = infantry;
            return t;
        }

        [Fact]
        public void MonsterMarchFightsAtArrivalAndComesHomeWithLoot()
        {
            var s = Army(100);
            var wolf = new WorldObject { Id = 5, Kind = TileKind.Monster, X = 13, Y = 14, Level = 1 };
            // The wolf is 3 east and 4 south of the city, a distance of 5, so arrival is T0 +
            // MarchTime(s, 5). The troops leave home at once, and a second march is refused while
            // this one is out.
            Assert.Null(ArmyLogic.StartMarch(s, wolf, Send(100), T0));
            Assert.Equal(0, s.Troops[0]);
            Assert.Equal(T0 + ArmyLogic.MarchTime(s, 5), s.March.ArriveAt);
            Assert.Equal("部队还在外面", ArmyLogic.StartMarch(s, wolf, Send(1), T0));

            // Ticking to ArriveAt comes before ResolveMonster. The resolve records survivors
            // between 1 and 100, raises HighestMonster to 1 and counts the kill.
            GameLogic.Tick(s, s.March.ArriveAt);
            Assert.True(ArmyLogic.ResolveMonster(s));
            int survivors = s.March.Survivors[0];
            Assert.InRange(survivors, 1, 100);
            Assert.Equal(1, s.HighestMonster);
            Assert.Equal(1, TaskLogic.Stat(s, StatType.MonstersKilled));

            double food = s.Food;
            // At ReturnAt the march ends: survivors rejoin Troops, the loot XP and more than 250
            // food arrive, and a won report is filed.
            GameLogic.Tick(s, s.March.ReturnAt);
            Assert.Null(s.March);
            Assert.Equal(survivors, s.Troops[0]);
            Assert.Equal(TroopConfig.LootXp(1), s.HeroXp, 3);
            Assert.True(s.Food > food + 250);
            Assert.True(s.Reports[0].Won);
        }

        [Fact]
        public void MarchErrorsAreRefusedBeforeAnyTroopLeaves()
        {
            var s = Army(10);
            var strong = new WorldObject { Id = 5, Kind = TileKind.Monster, X = 13, Y = 14, Level = 3 };
            // With HighestMonster at 0 a level-3 monster is refused. Too many troops, zero troops,
            // a three-slot array, an empty tile and a null target are each refused, and no troop
            // leaves.
            Assert.Equal("先打败 1 级野怪", ArmyLogic.StartMarch(s, strong, Send(10), T0));
            strong.Level = 1;
            Assert.Equal("盾兵 T1不够", ArmyLogic.StartMarch(s, strong, Send(11), T0));
            Assert.Equal("请选择出征的士兵", ArmyLogic.StartMarch(s, strong, Send(0), T0));
            Assert.Equal("兵力无效（请更新客户端）", ArmyLogic.StartMarch(s, strong, new int[3], T0));
            Assert.Equal("目标无效", ArmyLogic.StartMarch(s, new WorldObject { Kind = TileKind.Empty }, Send(10), T0));
            Assert.Equal("目标无效", ArmyLogic.StartMarch(s, null, Send(10), T0));
            Assert.Equal(10, s.Troops[0]);
            Assert.Null(s.March);
        }

        [Fact]
        public void GatherTakesFromThePoolAndBringsItHome()
        {
            var s = Army(100);
            // The wood pool lies 4 cells south. 100 infantry bring back 1000 of its 2000, and
            // gathering adds 50 seconds before the trip home.
            var wood = new WorldObject { Id = 6, Kind = TileKind.Resource, X = 10, Y = 14, Level = 1, Res = 1, Amount = 2000 };
            Assert.Null(ArmyLogic.StartMarch(s, wood, Send(100), T0));
            GameLogic.Tick(s, s.March.ArriveAt);
            Assert.Equal(1000, ArmyLogic.ResolveGather(s, wood.Amount), 3);
            Assert.Equal(s.March.ArriveAt + 50 + ArmyLogic.Travel(s.March), s.March.ReturnAt);

            double before = s.Wood;
            GameLogic.Tick(s, s.March.ReturnAt);
            Assert.Equal(100, s.Troops[0]);
            Assert.Equal(before + 1000, s.Wood, 3);
            Assert.Equal(1, TaskLogic.Stat(s, StatType.Gathers));
        }

        [Fact]
        public void VanishedTargetSendsTheArmyStraightBack()
        {
            var s = Army(20);
            var gone = new WorldObject { Id = 5, Kind = TileKind.Monster, X = 20, Y = 10, Level = 1 };
            ArmyLogic.StartMarch(s, gone, Send(20), T0);
            // Travel is read before resolving. A missing target sends the army back after exactly
            // one more trip, with a report titled as vanished.
            long travel = ArmyLogic.Travel(s.March);
            GameLogic.Tick(s, s.March.ArriveAt);
            ArmyLogic.ResolveMissing(s);
            Assert.Equal(s.March.ArriveAt + travel, s.March.ReturnAt);
            Assert.Contains("目标已消失", s.Reports[0].Title);
            GameLogic.Tick(s, s.March.ReturnAt);
            Assert.Equal(20, s.Troops[0]);
            Assert.Null(s.March);
        }

        [Fact]
        public void CityAttackPlundersTheDefenderAndFillsItsInfirmary()
        {
            // Both sides have furnace 3, so the attack passes the PvP checks. The defender holds
            // 5000 food and has an infirmary for its losses.
            var att = Army(200, furnace: 3);
            var def = Army(10, furnace: 3);
            def.Food = 5000;
            Add(def, BuildingType.Infirmary, 1);
            var city = new WorldObject { Id = 9, Kind = TileKind.City, X = 12, Y = 10, OwnerId = 2, OwnerName = "乙", FurnaceLevel = 3 };

            Assert.Null(PvpLogic.CheckAttack(att, 1, city, false));
            Assert.Null(ArmyLogic.StartMarch(att, city, Send(200), T0));
            GameLogic.Tick(att, att.March.ArriveAt);
            // Both states are ticked to the arrival time before Resolve, so plunder is taken from
            // the defender's food at that moment.
            GameLogic.Tick(def, att.March.ArriveAt);
            double defFood = def.Food;
            PvpLogic.Resolve(att, "甲", def);

            Assert.True(att.March.Won);
            Assert.Equal(0, PvpLogic.Sum(def.Troops));
            Assert.Equal(10, PvpLogic.Sum(def.Wounded));
            double plunder = att.March.Plunder.Food;
            // Plunder is 20% of the food above 3000, floored: at 5000 food that is 400.
            Assert.Equal(System.Math.Floor((defFood - 3000) * 0.2), plunder);
            Assert.Equal(defFood - plunder, def.Food, 3);
            Assert.Equal("被「甲」进攻", def.Reports[0].Title);
            Assert.False(def.Reports[0].Won);

            double food = att.Food;
            GameLogic.Tick(att, att.March.ReturnAt);
            // The returned food allows 1 of slack for rounding. Troops at home equal those sent
            // minus those lost.
            Assert.True(att.Food >= food + plunder - 1);
            Assert.Equal(att.Reports[0].Sent[0] - att.Reports[0].Lost[0], att.Troops[0]);
        }

        [Fact]
        public void CityAttackChecksRefuseSelfNewcomersAndAllies()
        {
            var att = Army(10, furnace: 3);
            var city = new WorldObject { Kind = TileKind.City, OwnerId = 2, FurnaceLevel = 3 };
            // The uid 2 matches the target's owner, so the attack is refused as self. The ally
            // flag also refuses, and a target furnace of 2 is under newcomer protection. An
            // attacker furnace below 3 is refused too.
            Assert.Equal("不能攻击自己", PvpLogic.CheckAttack(att, 2, city, false));
            Assert.Equal("不能攻击盟友", PvpLogic.CheckAttack(att, 1, city, true));
            city.FurnaceLevel = 2;
            Assert.Equal("对方在新手保护中", PvpLogic.CheckAttack(att, 1, city, false));
            att.Buildings[0].Level = 2;
            Assert.Equal("火炉 3 级后才能进攻玩家", PvpLogic.CheckAttack(att, 1, city, false));
        }

        static Rally NewRally(params PlayerState[] members)
        {
            // Each member commits all of its T1 infantry and is listed with uid i + 1; the target
            // is a level-1 monster at (12,10).
            var r = new Rally { Id = 3, LeaderUid = 1, LeaderName = "甲", TargetId = -1, TargetKind = TileKind.Monster, TargetX = 12, TargetY = 10, MonsterLevel = 1, LaunchAt = T0 + 60, ArriveAt = T0 + 70 };
            for (int i = 0; i < members.Length; i++)
            {
                var troops = Send(members[i].Troops[0]);
                Assert.Null(RallyLogic.Commit(members[i], r, troops, T0));
                r.Members.Add(new RallyMember { Uid = i + 1, Name = "成员" + i, Troops = troops });
            }
            return r;
        }

        [Fact]
        public void RallyOnAMonsterSharesSurvivorsAndComesHome()
        {
            var a = Army(67);
            var b = Army(33);
            var r = NewRally(a, b);
            // Member a has already committed its 67, so another Commit is refused while its troops
            // are out.
            Assert.Equal("部队还在外面", RallyLogic.Commit(a, r, Send(0), T0));

            var lines = new List<string>();
            Assert.True(RallyLogic.FightMonster(r, lines, out int[] survivors));
            // Split shares the survivors among members; the shares add back up to the total, and
            // no one gets more than it sent.
            var each = RallyLogic.Split(r, survivors);
            Assert.Equal(survivors[0], each[0][0] + each[1][0]);
            Assert.True(each[0][0] <= 67 && each[1][0] <= 33);

            GameLogic.Tick(a, r.ArriveAt);
            GameLogic.Tick(b, r.ArriveAt);
            // Each member receives its share and the win; only after this does its march carry a
            // ReturnAt to tick to.
            RallyLogic.ApplyToMember(a, r, each[0], true, new Cost(), lines, r.ArriveAt);
            RallyLogic.ApplyToMember(b, r, each[1], true, new Cost(), lines, r.ArriveAt);
            Assert.Equal(1, b.HighestMonster);
            Assert.StartsWith("集结 Lv.1", b.Reports[0].Title);

            GameLogic.Tick(a, a.March.ReturnAt);
            GameLogic.Tick(b, b.March.ReturnAt);
            Assert.Equal(each[0][0], a.Troops[0]);
            Assert.Equal(each[1][0], b.Troops[0]);
            Assert.Equal(TroopConfig.LootXp(1), b.HeroXp, 3);
        }

        [Fact]
        public void SplitKeepsTotalsWhenShareIsUneven()
        {
            var r = new Rally();
            r.Members.Add(new RallyMember { Troops = Send(1) });
            r.Members.Add(new RallyMember { Troops = Send(1) });
            r.Members.Add(new RallyMember { Troops = Send(1) });
            var each = RallyLogic.Split(r, Send(2));
            // Two survivors over three members who sent 1 each come back as 1, 1, 0: the total of
            // 2 is kept and the earlier members get the remainder.
            Assert.Equal(new[] { 1, 1, 0 }, new[] { each[0][0], each[1][0], each[2][0] });
        }

        [Fact]
        public void AbortedRallyReturnsTheTroopsUntouched()
        {
            var a = Army(40);
            var r = NewRally(a);
            // Abort files a report carrying the given reason and sends the committed troops home;
            // by T0+11 all 40 are back and the march is cleared.
            RallyLogic.Abort(a, r.Id, "集结已取消", T0 + 10);
            Assert.Equal("集结已取消", a.Reports[0].Lines[0]);
            GameLogic.Tick(a, T0 + 11);
            Assert.Equal(40, a.Troops[0]);
            Assert.Null(a.March);
        }

        [Fact]
        public void RankValueReadsEachRankType()
        {
            var s = GameLogic.NewPlayer(T0);
            s.HighestMonster = 4;
            s.ExploreStage = 6;
            // A new player has furnace level 1, and ExploreStage 6 ranks as 5. Power starts at 220
            // + 20, and 10 T1 infantry add the power of a squad with Atk 10, Def 15 and Hp 30.
            Assert.Equal(1, RankLogic.Value(s, RankType.Furnace));
            Assert.Equal(4, RankLogic.Value(s, RankType.Monster));
            Assert.Equal(5, RankLogic.Value(s, RankType.Explore));
            Assert.Equal(220 + 20, RankLogic.Value(s, RankType.Power));
            s.Troops[0] = 10;
            Assert.Equal(240 + TroopConfig.Power(new Squad { Count = 10, Atk = 10, Def = 15, Hp = 30 }), RankLogic.Value(s, RankType.Power));
        }
    }
}
