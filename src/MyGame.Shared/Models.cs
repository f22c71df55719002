/*
 * Declares the plain data types for a player's saved state and the request and response messages
 * exchanged for actions and authentication. PlayerState gathers everything the logic classes
 * change: resources, the single building queue, heroes and team, plus army, task and tech fields.
 * Per-troop arrays in PlayerState, HealJob, March and MarchReport are all sized by
 * TroopConfig.SlotCount.
 */
using System;
using System.Collections.Generic;

namespace MyGame.Shared
{
    public class Hero
    {
        /// <summary>
        /// Roster id from HeroConfig.All; the player's team and Find use this id as the hero's key.
        /// </summary>
        public int DefId;
        public int Level;
        public int Stars;
        /// <summary>
        /// Accumulated from duplicate recruits and spent on star-ups.
        /// </summary>
        public int Shards;
    }

    public class Building
    {
        public int Id;
        public BuildingType Type;
        /// <summary>
        /// Stays 0 while the first construction is queued; Tick raises it when the queue finishes.
        /// </summary>
        public int Level;
        public int X, Y;
    }

    public class PlayerState
    {
        /// <summary>
        /// Stored as doubles so that fractional production carries over between segments; Tick
        /// clamps them at 0.
        /// </summary>
        public double Food, Wood, Coal, Iron;
        /// <summary>
        /// Zero means the queue is empty. Building ids start at 1 from NextId, so 0 is never a real
        /// building.
        /// </summary>
        public int QueueBuildingId;
        public long QueueFinishAt;
        public bool FurnaceOn;
        public long LastTick;
        /// <summary>
        /// Next building id to assign; NewPlayer starts it at 1 and each build takes and increments
        /// it.
        /// </summary>
        public int NextId;
        public List<Building> Buildings = new List<Building>();

        // 英雄系统
        public int RecruitTickets;
        /// <summary>
        /// A single XP pool shared by all heroes and spent by LevelUp.
        /// </summary>
        public double HeroXp;
        public List<Hero> Heroes = new List<Hero>();
        /// <summary>
        /// Definition ids of team members; ToggleTeam keeps it at most HeroConfig.MaxTeam long.
        /// </summary>
        public List<int> Team = new List<int>();
        public int ExploreStage; // 当前面临的第几关；0 表示还没初始化
        public long IdleSince;   // 上次领取挂机收益的时间

        // 部队系统
        public int[] Troops = new int[TroopConfig.SlotCount];                             // 新档从 0 开始
        public List<TrainJob> Training = new List<TrainJob>();         // 按序；队尾完成时间最晚
        public March? March;          // 行军状态；null = 正在城内
        public int HighestMonster;    // 通关过的怪物等级，解锁下一个
        public List<MarchReport> Reports = new List<MarchReport>();
        // 城池位置
        public bool CityPlaced;            // 已放下城主府，建造开始
        public int CityX, CityY;

        public int[] Wounded = new int[TroopConfig.SlotCount];                            // 重伤兵：每格只统计总数
        public HealJob? Healing;                                       // 当前康复批次
        // 统计、任务、科研
        public long[] Stats = new long[TaskConfig.StatCount];                             // 累计计数器
        public long[] DailyStats = new long[TaskConfig.StatCount];                        // 今日计数器
        public long DailyDay;                                          // 当前 DailyStats 对应的 UTC 天号（日界切换）
        public int MainTask;                                           // 已领到第几条主线任务
        public List<int> DailyClaimed = new List<int>();               // 今日已领星数任务ID
        public int[] TechLevels = new int[TechConfig.Count];                          // 各系科研等级
        public ResearchJob? Research;                                  // 研究中一项
    }

    public class HealJob
    {
        public long FinishAt;
        public int[] Troops = new int[TroopConfig.SlotCount]; // 本批送往康复的重伤兵
    }

    public class TrainJob
    {
        public TroopType Type;
        public int Tier;     // 训练后得到的 tier
        public int FromTier; // 晋升时：要消耗的 tier-1 兵员；训练时为 0
        public int Count;
        public long FinishAt;
    }

    public class March
    {
        public int TargetId;  // 目标编号
        public int TargetX, TargetY;
        public bool Gather;           // 采集出征
        public int MonsterLevel;
        public int ResType;           // 资源类型
        public double AtkBonus, DefBonus, HpBonus, GatherBonus;  // 出征时的加成
        public long DepartAt, ArriveAt;
        public bool Fought;
        public long ReturnAt;   // 回城时间；Fought 前为 0
        public bool Won;
        public Cost Plunder = new Cost();  // 战利品
        public bool Pvp;              // 进攻的是玩家
        public long DefenderId;       // 被攻击的玩家
        public string DefenderName;
        public bool Rally;            // 集结出征
        public int RallyId;           // 集结队 id
        public int[] Troops = new int[TroopConfig.SlotCount];      // 本队带了多少兵
        public int[] Survivors = new int[TroopConfig.SlotCount];
        public double Gathered;       // 已采集的资源数量
    }

    public class MarchReport
    {
        public long Time;
        public string Title;
        public int MonsterLevel;
        public bool Won;
        public int[] Sent = new int[TroopConfig.SlotCount];
        public int[] Lost = new int[TroopConfig.SlotCount];
        public Cost Loot = new Cost();
        public double LootXp;
        public List<string> Lines = new List<string>();
    }

    public class BattleReport
    {
        public bool Win;
        public int Stage;
        public List<string> Lines = new List<string>();
    }

    // 一次操作的结果。
    public class ActionResult
    {
        public string? Error; // null = 成功
        public string? Info;
        public BattleReport? Battle;
    }

    public class AuthRequest
    {
        public string Username;
        public string Password;
        public string? InviteCode;
    }

    public class AuthResponse
    {
        public bool Ok;
        public string? Error;
        public string? Token;
    }

    public class ActionRequest
    {
        /// <summary>
        /// Selects which of the fields below Apply reads; the rest are ignored for that action.
        /// </summary>
        public ActionType Type;
        // Build
        public BuildingType BuildingType;
        public int X, Y;
        // Upgrade
        public int BuildingId;
        // 英雄（HeroId 即英雄编号 1~6）
        public int HeroId;
        // 部队
        public TroopType TroopType;
        public int Tier;          // 训练目标tier（Train）/ 结果tier（Promote）
        public int Count;         // 训练数量 / 消耗的 tier-1 兵
        public int MonsterLevel;  // 出征目标
        public int[] Troops;      // 出征兵力
        public int TargetId;      // 出征目标编号
        public int TaskId;        // 领取指定id的任务星数奖励
        public TechType TechId;   // 科研系别
    }

    public class StateResponse
    {
        public bool Ok;
        public string? Error;
        public string? Info;
        public BattleReport? Battle;
        public PlayerState? State;
        public long ServerTime;
    }
}
