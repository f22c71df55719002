namespace MyGame.Shared
{
    public enum ActionType
    {
        Build,
        Upgrade,
        ToggleFurnace,
        Recruit,          // 招募/放钻石出武将
        HeroLevelUp,
        HeroStarUp,
        ToggleTeam,       // 武将出战/休息
        Challenge,        // 讨伐（探索）
        ClaimIdle,
        Train,            // 训练士兵 TroopType + Amount
        Attack,           // 去野怪点攻打 X, Y
        Gather,           // 去资源点采集 X, Y
        Heal,             // 治疗伤员 TroopType + Amount
        AttackCity,       // 攻打玩家城市 X, Y
        ClaimMainTask,    // 领取当前主线任务奖励
        ClaimDailyTask,   // 领取日常任务奖励（Target = 任务 Id）
        Research,         // 研究科技 Target = TechType
        Promote,          // 士兵进阶 Target = 兵种，Amount = 进阶次数
    }

    // --- 世界地图 ---
    public enum TileKind { City, Monster, Resource, Empty }

    public enum TroopType { Infantry, Lancer, Marksman }

    // --- 科技 ---
    public enum TechType
    {
        Production,    // 资源产量 +（食物/木材/煤炭/钢铁）
        BuildSpeed,    // 建造加速
        TrainSpeed,    // 训练加速（含治疗）
        GatherSpeed,   // 采集加速
        TroopAttack,   // 士兵攻击
        TroopDefense,  // 士兵防御
        TroopHealth,   // 士兵生命
        MarchSpeed,    // 行军加速
    }

    public enum BuildingType
    {
        Furnace,       // 熔炉：影响生产速度与容量
        Shelter,       // 庇护所：影响容量（扣产）
        HunterHut,     // 猎人小屋：食物产量
        Sawmill,       // 锯木厂：木材产量
        CoalMine,      // 煤矿：煤炭产量
        IronMine,      // 铁矿：钢铁产量
        InfantryCamp,  // 步兵营：开放并强化步兵
        LancerCamp,    // 骑兵营：开放并强化骑兵
        MarksmanCamp,  // 弓箭营：开放并强化弓箭兵
        Infirmary,     // 医院：减少士兵伤亡
        Academy,       // 研究所：研究科技
    }

    public enum RankType { Power, Furnace, Monster, Explore }

    public enum Rarity { Common, Rare, Epic }

    // --- 任务系统 ---
    public enum StatType
    {
        Upgrades,        // 升级建筑次数
        Trained,         // 训练/治疗次数（主线）
        MonstersKilled,  // 击败野怪总次数（主线）
        Gathers,         // 采集总次数（主线）
        Challenges,      // 讨伐次数（日常）
        IdleClaims,      // 领取挂机次数（日常）
        Recruits,        // 招募武将次数
    }

    // --- 联盟 ---
    public enum AllianceActionType
    {
        Create, Join, Leave, Kick, Chat, RequestHelp, Help, StartRally, JoinRally, CancelRally,
    }
}
