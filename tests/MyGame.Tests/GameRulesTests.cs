/*
 * Game-rule checks built on GameLogic.Apply and Tick. Each test starts from NewPlayer, sends
 * ActionRequests, and asserts either on ActionResult.Error or on the resulting PlayerState. A null
 * Error means the action was accepted; a refusal is matched by its exact text. Timed jobs (builds,
 * training, promotion, healing, research) only land when a later Tick passes their end time, so
 * the tests tick to exactly that moment. MarchTests reuses T0, Apply and Add through using static.
 */
using System;
using MyGame.Shared;
using Xunit;

namespace MyGame.Tests
{
    // 服务器怎么跑，测试就怎么跑：新档 → Apply → 用 now 推进时间让 Tick 结算
    public class GameRulesTests
    {
        /// <summary>
        /// Fixed start time in seconds; every time here is an offset from it, and the daily-task
        /// test rounds it up to a multiple of 86400 to get a UTC midnight.
        /// </summary>
        public const long T0 = 1_700_000_000;

        /// <summary>
        /// Seed 7 makes every random draw in Apply repeat, so recruit results and battle outcomes
        /// come out the same on every run.
        /// </summary>
        public static ActionResult Apply(PlayerState s, ActionRequest a, long now) => GameLogic.Apply(s, a, now, new Random(7));

        /// <summary>
        /// Inserts a finished building with no cost or build time. X is the current building count
        /// and Y is 5, which gives each added building its own cell; NextId++ gives it a fresh id.
        /// </summary>
        public static Building Add(PlayerState s, BuildingType t, int level)
        {
            var b = new Building { Id = s.NextId++, Type = t, Level = level, X = s.Buildings.Count, Y = 5 };
            s.Buildings.Add(b);
            return b;
        }

        [Fact]
        public void BuildReachesLevelOneAfterBuildTime_AndOccupiedCellIsRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            // A new player has 500 food, as the promote test's 500 - 35 also shows. Starting a
            // sawmill takes 60, leaving 440, and the building exists at once at level 0 while it
            // is queued.
            Assert.Null(Apply(s, new ActionRequest { Type = ActionType.Build, BuildingType = BuildingType.Sawmill, X = 0, Y = 0 }, T0).Error);
            var mill = GameLogic.At(s, 0, 0);
            Assert.Equal(0, mill.Level);
            Assert.Equal(440, s.Food, 0);

            // A Tick at exactly start plus build time finishes the job: the level becomes 1 and
            // the queue id falls back to 0.
            GameLogic.Tick(s, T0 + GameLogic.BuildTime(s, BuildingType.Sawmill, 1));
            Assert.Equal(1, mill.Level);
            Assert.Equal(0, s.QueueBuildingId);

            // Cell (2,2) is already taken in a new player's city, and X = 6 is rejected as an
            // invalid position.
            Assert.Equal("这里已经有建筑", Apply(s, new ActionRequest { Type = ActionType.Build, BuildingType = BuildingType.Shelter, X = 2, Y = 2 }, T0 + 30).Error);
            Assert.Equal("位置无效", Apply(s, new ActionRequest { Type = ActionType.Build, BuildingType = BuildingType.Shelter, X = 6, Y = 0 }, T0 + 30).Error);
        }

        [Fact]
        public void UpgradeRaisesLevel_BusyQueueAndFurnaceCapAreRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            // Iron is raised so that cost is not what refuses the furnace upgrade below.
            s.Iron = 1000;
            Apply(s, new ActionRequest { Type = ActionType.Build, BuildingType = BuildingType.Sawmill, X = 0, Y = 0 }, T0);
            // Building id 1 is the furnace. While the sawmill build holds the queue, both an
            // upgrade and a second build are refused.
            Assert.Equal("建造队列忙", Apply(s, new ActionRequest { Type = ActionType.Upgrade, BuildingId = 1 }, T0 + 1).Error);
            Assert.Equal("建造队列忙", Apply(s, new ActionRequest { Type = ActionType.Build, BuildingType = BuildingType.Shelter, X = 1, Y = 0 }, T0 + 1).Error);

            var mill = GameLogic.At(s, 0, 0);
            // The sawmill and the furnace are both level 1, so the sawmill upgrade needs a higher
            // furnace first, while the furnace itself may be upgraded.
            Assert.Equal("需要先升级火炉", Apply(s, new ActionRequest { Type = ActionType.Upgrade, BuildingId = mill.Id }, T0 + 30).Error);
            Assert.Null(Apply(s, new ActionRequest { Type = ActionType.Upgrade, BuildingId = 1 }, T0 + 30).Error);
            // The furnace upgrade started at T0+30, so ticking to T0+30 plus its level-2 build
            // seconds finishes it.
            GameLogic.Tick(s, T0 + 30 + GameConfig.BuildSeconds(BuildingType.Furnace, 2));
            Assert.Equal(2, GameLogic.FurnaceLevel(s));

            s.Food = 0;
            // With food at 0, the now-allowed sawmill upgrade fails on cost; an id that matches no
            // building gets its own error.
            Assert.Equal("资源不足", Apply(s, new ActionRequest { Type = ActionType.Upgrade, BuildingId = mill.Id }, T0 + 200).Error);
            Assert.Equal("建筑不存在", Apply(s, new ActionRequest { Type = ActionType.Upgrade, BuildingId = 99 }, T0 + 200).Error);
        }

        [Fact]
        public void PuttingOutTheFurnaceHalvesProductionAndStopsTheCoalBurn()
        {
            var s = GameLogic.NewPlayer(T0);
            Add(s, BuildingType.Sawmill, 1);
            // A level-1 sawmill nets 300 wood an hour while the lit furnace burns 30 coal an hour.
            Assert.Equal(300, GameLogic.NetPerHour(s).Wood, 3);
            Assert.Equal(-30, GameLogic.NetPerHour(s).Coal, 3);

            // Putting the furnace out makes the city cold, halves output (300 → 150) and stops the
            // coal burn.
            Apply(s, new ActionRequest { Type = ActionType.ToggleFurnace }, T0);
            Assert.False(s.FurnaceOn);
            Assert.False(GameLogic.IsWarm(s));
            Assert.Equal(150, GameLogic.NetPerHour(s).Wood, 3);
            Assert.Equal(0, GameLogic.NetPerHour(s).Coal, 3);

            // Relit at T0+1 but with no coal, the city is still cold and wood stays at 150. With
            // no food as well it halves again to 75, so the two penalties stack.
            Apply(s, new ActionRequest { Type = ActionType.ToggleFurnace }, T0 + 1);
            s.Coal = 0;
            Assert.Equal(150, GameLogic.NetPerHour(s).Wood, 3);
            s.Food = 0;
            Assert.Equal(75, GameLogic.NetPerHour(s).Wood, 3);
        }

        [Fact]
        public void RecruitSpendsATicketForAHeroOrShards_NoTicketIsRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            // Recruiting spends one of the 10 starting tickets. The draw is either a new hero,
            // giving two heroes, or a duplicate that becomes ShardsPerDuplicate shards; either way
            // the Recruits stat reads 1.
            var r = Apply(s, new ActionRequest { Type = ActionType.Recruit }, T0);
            Assert.Null(r.Error);
            Assert.NotNull(r.Info);
            Assert.Equal(9, s.RecruitTickets);
            int shards = 0;
            foreach (var h in s.Heroes) shards += h.Shards;
            Assert.True(s.Heroes.Count == 2 || shards == HeroConfig.ShardsPerDuplicate);
            Assert.Equal(1, TaskLogic.Stat(s, StatType.Recruits));

            s.RecruitTickets = 0;
            Assert.Equal("招募令不足", Apply(s, new ActionRequest { Type = ActionType.Recruit }, T0).Error);
        }

        [Fact]
        public void HeroLevelUpSpendsXp_CappedByTheFurnace()
        {
            var s = GameLogic.NewPlayer(T0);
            var level = new ActionRequest { Type = ActionType.HeroLevelUp, HeroId = 1 };
            // A new player has no hero XP. 150 XP buys the step from level 1 to 2 for 100, leaving
            // 50.
            Assert.Equal("经验不足", Apply(s, level, T0).Error);
            s.HeroXp = 150;
            Assert.Null(Apply(s, level, T0).Error);
            Assert.Equal(2, HeroLogic.Find(s, 1).Level);
            Assert.Equal(50, s.HeroXp, 3);

            // At the level cap for a level-1 furnace, even a million XP is refused; hero 6 is not
            // owned.
            HeroLogic.Find(s, 1).Level = HeroConfig.MaxLevel(1);
            s.HeroXp = 1e6;
            Assert.Equal("需要先升级火炉", Apply(s, level, T0).Error);
            Assert.Equal("没有这个英雄", Apply(s, new ActionRequest { Type = ActionType.HeroLevelUp, HeroId = 6 }, T0).Error);
        }

        [Fact]
        public void StarUpSpendsShards_UpToFiveStars()
        {
            var s = GameLogic.NewPlayer(T0);
            var star = new ActionRequest { Type = ActionType.HeroStarUp, HeroId = 1 };
            // Without shards the star-up is refused. 15 shards buy star 1 → 2 for 10, leaving 5,
            // and the skill level of 2 matches the new star count.
            Assert.Equal("碎片不足", Apply(s, star, T0).Error);
            var hero = HeroLogic.Find(s, 1);
            hero.Shards = 15;
            Assert.Null(Apply(s, star, T0).Error);
            Assert.Equal(2, hero.Stars);
            Assert.Equal(5, hero.Shards);
            Assert.Equal(2, SkillConfig.Level(hero));

            // At MaxStars the star-up is refused however many shards are held.
            hero.Stars = HeroConfig.MaxStars;
            hero.Shards = 1000;
            Assert.Equal("已满星", Apply(s, star, T0).Error);
        }

        [Fact]
        public void TeamToggleTakesOutAndPutsIn_AtMostThree()
        {
            var s = GameLogic.NewPlayer(T0);
            var toggle = new ActionRequest { Type = ActionType.ToggleTeam, HeroId = 1 };
            // Hero 1 starts in the team, so the first toggle takes it out and the second puts it
            // back.
            Assert.Null(Apply(s, toggle, T0).Error);
            Assert.Empty(s.Team);
            Assert.Null(Apply(s, toggle, T0).Error);
            Assert.Equal(new[] { 1 }, s.Team);

            // Heroes 2 to 4 are added directly. Once 2 and 3 join, the team holds three and hero 4
            // is refused.
            for (int id = 2; id <= 4; id++) s.Heroes.Add(new Hero { DefId = id, Level = 1, Stars = 1 });
            Apply(s, new ActionRequest { Type = ActionType.ToggleTeam, HeroId = 2 }, T0);
            Apply(s, new ActionRequest { Type = ActionType.ToggleTeam, HeroId = 3 }, T0);
            Assert.Equal("最多上阵 3 个英雄", Apply(s, new ActionRequest { Type = ActionType.ToggleTeam, HeroId = 4 }, T0).Error);
            Assert.Equal("没有这个英雄", Apply(s, new ActionRequest { Type = ActionType.ToggleTeam, HeroId = 6 }, T0).Error);
        }

        [Fact]
        public void ChallengeWonMovesTheStageOnWithRewards_EmptyTeamIsRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            // The starting team of hero 1 wins stage 1, and the log names its skill. The stage
            // moves to 2, and the reward adds 1 ticket (10 → 11) and 100 hero XP.
            var r = Apply(s, new ActionRequest { Type = ActionType.Challenge }, T0);
            Assert.Null(r.Error);
            Assert.True(r.Battle.Win);
            Assert.Equal(1, r.Battle.Stage);
            Assert.Contains(r.Battle.Lines, l => l.Contains("「精准射击」"));
            Assert.Equal(2, s.ExploreStage);
            Assert.Equal(11, s.RecruitTickets);
            Assert.Equal(100, s.HeroXp, 3);

            // An empty team is refused before any battle is fought.
            s.Team.Clear();
            Assert.Equal("请先让英雄上阵", Apply(s, new ActionRequest { Type = ActionType.Challenge }, T0).Error);
        }

        [Fact]
        public void ChallengeLostKeepsTheStage()
        {
            var s = GameLogic.NewPlayer(T0);
            // Stage 20 is too strong for the starting hero. The loss leaves the stage where it
            // was, and the last log line begins with the loss text.
            s.ExploreStage = 20;
            var r = Apply(s, new ActionRequest { Type = ActionType.Challenge }, T0);
            Assert.False(r.Battle.Win);
            Assert.Equal(20, s.ExploreStage);
            Assert.StartsWith("失败", r.Battle.Lines[^1]);
        }

        [Fact]
        public void IdleClaimPaysForTheHoursAway_NothingYetIsRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            // Ten seconds away gives nothing to claim. One hour pays 60 XP and 100 food and moves
            // IdleSince to the claim time.
            Assert.Equal("还没有收益", Apply(s, new ActionRequest { Type = ActionType.ClaimIdle }, T0 + 10).Error);
            var r = Apply(s, new ActionRequest { Type = ActionType.ClaimIdle }, T0 + 3600);
            Assert.Null(r.Error);
            Assert.Equal(60, s.HeroXp, 3);
            Assert.Equal("领取挂机收益：经验 60，食物 100", r.Info);
            Assert.Equal(T0 + 3600, s.IdleSince);

            // A 100-hour absence pays only 12 hours, 12 × 60 XP, so idle income is capped.
            Apply(s, new ActionRequest { Type = ActionType.ClaimIdle }, T0 + 3600 + 100 * 3600);
            Assert.Equal(60 + 12 * 60, s.HeroXp, 3);
        }

        [Fact]
        public void TrainedTroopsArriveWhenTheJobEnds_NoCampIsRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            // Training needs an infantry camp. While a batch of 10 T1 infantry runs, a second
            // batch is refused. The troops join only when Tick passes the end at T0+30, which also
            // counts 10 toward the Trained stat.
            Assert.Equal("需要先建造盾兵营", Apply(s, new ActionRequest { Type = ActionType.Train, TroopType = TroopType.Infantry, Tier = 1, Count = 10 }, T0).Error);
            Add(s, BuildingType.InfantryCamp, 1);
            Assert.Null(Apply(s, new ActionRequest { Type = ActionType.Train, TroopType = TroopType.Infantry, Tier = 1, Count = 10 }, T0).Error);
            Assert.Equal("正在训练中", Apply(s, new ActionRequest { Type = ActionType.Train, TroopType = TroopType.Infantry, Tier = 1, Count = 10 }, T0).Error);
            Assert.Equal(0, s.Troops[0]);
            GameLogic.Tick(s, T0 + 30);
            Assert.Equal(10, s.Troops[0]);
            Assert.Empty(s.Training);
            Assert.Equal(10, TaskLogic.Stat(s, StatType.Trained));

            // Tier 2 needs camp level 3, a batch is capped at 50, and a TroopType value outside
            // the enum is refused.
            Assert.Equal("T2 需要兵营 3 级", Apply(s, new ActionRequest { Type = ActionType.Train, TroopType = TroopType.Infantry, Tier = 2, Count = 1 }, T0 + 30).Error);
            Assert.Equal("每批最多 50", Apply(s, new ActionRequest { Type = ActionType.Train, TroopType = TroopType.Infantry, Tier = 1, Count = 51 }, T0 + 30).Error);
            Assert.Equal("兵种无效", Apply(s, new ActionRequest { Type = ActionType.Train, TroopType = (TroopType)7, Tier = 1, Count = 1 }, T0 + 30).Error);
        }

        [Fact]
        public void PromoteMovesTroopsUpATier_T1AndTooFewAreRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            Add(s, BuildingType.InfantryCamp, 3);
            s.Troops[0] = 10;
            // Tier 1 cannot be a promotion target, and promotion to T2 draws from T1, so 11 out of
            // 10 is refused. Promoting 5 costs 35 food (500 → 465) and takes them from T1 at once;
            // they appear in the T2 slot after Tick at T0+5.
            Assert.Equal("T1 不能晋升", Apply(s, new ActionRequest { Type = ActionType.Promote, TroopType = TroopType.Infantry, Tier = 1, Count = 5 }, T0).Error);
            Assert.Equal("T1 盾兵不够", Apply(s, new ActionRequest { Type = ActionType.Promote, TroopType = TroopType.Infantry, Tier = 2, Count = 11 }, T0).Error);
            Assert.Null(Apply(s, new ActionRequest { Type = ActionType.Promote, TroopType = TroopType.Infantry, Tier = 2, Count = 5 }, T0).Error);
            Assert.Equal(5, s.Troops[0]);
            Assert.Equal(500 - 35, s.Food, 3);
            GameLogic.Tick(s, T0 + 5);
            Assert.Equal(5, s.Troops[TroopConfig.Slot(TroopType.Infantry, 2)]);
        }

        [Fact]
        public void HealSendsTheWoundedBackToTheTroops_NoInfirmaryOrNoWoundedIsRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            s.Wounded[0] = 10;
            // Healing needs an infirmary. Healing 10 wounded costs 60 food (500 → 440) and empties
            // Wounded at once, and a second heal is refused while one runs. Tick at T0+10 returns
            // them to Troops and clears Healing, after which there is nothing left to heal.
            Assert.Equal("需要先建造医院", Apply(s, new ActionRequest { Type = ActionType.Heal }, T0).Error);
            Add(s, BuildingType.Infirmary, 1);
            Assert.Null(Apply(s, new ActionRequest { Type = ActionType.Heal }, T0).Error);
            Assert.Equal(440, s.Food, 3);
            Assert.Equal(0, PvpLogic.Sum(s.Wounded));
            Assert.Equal("正在治疗中", Apply(s, new ActionRequest { Type = ActionType.Heal }, T0).Error);
            GameLogic.Tick(s, T0 + 10);
            Assert.Equal(10, s.Troops[0]);
            Assert.Null(s.Healing);
            Assert.Equal("没有伤兵", Apply(s, new ActionRequest { Type = ActionType.Heal }, T0 + 10).Error);
        }

        [Fact]
        public void MainTaskClaimPaysOnceDone_UnfinishedIsRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            var claim = new ActionRequest { Type = ActionType.ClaimMainTask };
            // The first main task needs a sawmill. With one added, the claim pays 200 food (500 →
            // 700) and moves MainTask to 1. Once MainTask reaches the number of tasks, every claim
            // is refused.
            Assert.Equal("任务还没完成", Apply(s, claim, T0).Error);
            Add(s, BuildingType.Sawmill, 1);
            var r = Apply(s, claim, T0);
            Assert.Null(r.Error);
            Assert.StartsWith("完成「建造伐木场」", r.Info);
            Assert.Equal(1, s.MainTask);
            Assert.Equal(700, s.Food, 3);

            s.MainTask = TaskConfig.MainTasks.Length;
            Assert.Equal("主线任务已全部完成", Apply(s, claim, T0).Error);
        }

        [Fact]
        public void DailyTaskClaimsOncePerUtcDay_AndResetsAtMidnight()
        {
            // day is the first UTC midnight after T0: the integer division drops the part day, and
            // +1 moves on to the next one. The player and both builds fall in the last 200 seconds
            // before it.
            long day = (T0 / 86400 + 1) * 86400;
            var s = GameLogic.NewPlayer(day - 200);
            Apply(s, new ActionRequest { Type = ActionType.Build, BuildingType = BuildingType.Sawmill, X = 0, Y = 0 }, day - 200);
            Apply(s, new ActionRequest { Type = ActionType.Build, BuildingType = BuildingType.HunterHut, X = 1, Y = 0 }, day - 100);
            var claim = new ActionRequest { Type = ActionType.ClaimDailyTask, TaskId = 1 };
            // The two builds complete daily task 1 before midnight. A second claim that day is
            // refused, id 100 is refused as unfinished, and id 7 as missing.
            Assert.Null(Apply(s, claim, day - 50).Error);
            Assert.Equal("今天已经领过了", Apply(s, claim, day - 40).Error);
            Assert.Equal("任务还没完成", Apply(s, new ActionRequest { Type = ActionType.ClaimDailyTask, TaskId = 100 }, day - 40).Error);
            Assert.Equal("任务不存在", Apply(s, new ActionRequest { Type = ActionType.ClaimDailyTask, TaskId = 7 }, day - 40).Error);

            // At midnight the daily progress reads 0 and the claim fails as unfinished. That Apply
            // also empties DailyClaimed, while the lifetime Upgrades stat keeps both builds.
            Assert.Equal(0, TaskLogic.DailyProgress(s, TaskConfig.DailyTasks[0], day));
            Assert.Equal("任务还没完成", Apply(s, claim, day).Error);
            Assert.Empty(s.DailyClaimed);
            Assert.Equal(2, TaskLogic.Stat(s, StatType.Upgrades));
        }

        [Fact]
        public void AllDailyBonusNeedsEveryDailyClaimed()
        {
            var s = GameLogic.NewPlayer(T0);
            // Bumping each daily stat to its target makes every task claimable. Claiming them all
            // unlocks the AllDailyBonusId claim, which adds 2 recruit tickets.
            foreach (var t in TaskConfig.DailyTasks) TaskLogic.Bump(s, t.Stat, t.Target, T0);
            Assert.True(TaskLogic.AnyClaimable(s, T0));
            foreach (var t in TaskConfig.DailyTasks)
                Assert.Null(Apply(s, new ActionRequest { Type = ActionType.ClaimDailyTask, TaskId = t.Id }, T0).Error);
            int tickets = s.RecruitTickets;
            Assert.Null(Apply(s, new ActionRequest { Type = ActionType.ClaimDailyTask, TaskId = TaskConfig.AllDailyBonusId }, T0).Error);
            Assert.Equal(tickets + 2, s.RecruitTickets);
        }

        [Fact]
        public void ResearchCompletesIntoTheTechLevelThroughTick_NoAcademyIsRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            var research = new ActionRequest { Type = ActionType.Research, TechId = TechType.Production };
            // Research needs an academy and runs one tech at a time. It finishes through Tick
            // after TechConfig.Seconds(1, 1), and Production level 1 gives a 0.05 bonus.
            Assert.Equal("需要先建造研究所", Apply(s, research, T0).Error);
            Add(s, BuildingType.Academy, 1);
            Assert.Null(Apply(s, research, T0).Error);
            Assert.Equal("正在研究其他科技", Apply(s, new ActionRequest { Type = ActionType.Research, TechId = TechType.BuildSpeed }, T0).Error);
            GameLogic.Tick(s, T0 + TechConfig.Seconds(1, 1));
            Assert.Null(s.Research);
            Assert.Equal(1, TechLogic.Level(s, TechType.Production));
            Assert.Equal(0.05, TechLogic.Bonus(s, TechType.Production), 6);

            // Production level 2 then needs a higher academy, and a TechType value outside the
            // enum is refused.
            Assert.Equal("需要先升级研究所", Apply(s, research, T0 + 100).Error);
            Assert.Equal("科技不存在", Apply(s, new ActionRequest { Type = ActionType.Research, TechId = (TechType)9 }, T0 + 100).Error);
        }

        [Fact]
        public void UnknownActionIsRefused()
        {
            var s = GameLogic.NewPlayer(T0);
            // Apply does not take Attack and answers with the unknown-action error.
            Assert.Equal("未知操作", Apply(s, new ActionRequest { Type = ActionType.Attack }, T0).Error);
        }
    }
}
