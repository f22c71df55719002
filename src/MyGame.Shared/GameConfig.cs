namespace MyGame.Shared;

/// <summary>
/// An amount of the four resources: a building or unit cost, production, or loot.
/// </summary>
public class Cost
{
    public double Food;
    public double Wood;
    public double Coal;
    public double Iron;
}

/// <summary>
/// Numeric game data: the 6x6 grid, building and production rules, survivor capacity,
/// and the rates behind food consumption and the furnace's coal burn.
/// </summary>
public static class GameConfig
{
    public const int GridWidth = 6;
    public const int GridHeight = 6;
    public const int MaxFurnaceLevel = 10;
    public const double ColdPenalty = 0.5;
    public const double HungerPenalty = 0.5;
    public const long TickStepSeconds = 60;

    // --- Naming ---

    public static string Name(BuildingType t) => t switch
    {
        BuildingType.Furnace => "火炉",
        BuildingType.Shelter => "庇护所",
        BuildingType.HunterHut => "猎人小屋",
        BuildingType.Sawmill => "伐木场",
        BuildingType.CoalMine => "煤矿",
        BuildingType.IronMine => "铁矿",
        BuildingType.InfantryCamp => "盾兵营",
        BuildingType.LancerCamp => "枪兵营",
        BuildingType.MarksmanCamp => "弓兵营",
        BuildingType.Infirmary => "医院",
        BuildingType.Academy => "研究所",
        _ => t.ToString(),
    };

    // --- City layout ---

    /// <summary>How many of a building a city can have: exactly one furnace, one of each
    /// camp, the infirmary and the research centre, four shelters, two of anything else.</summary>
    public static int MaxCount(BuildingType t) => t switch
    {
        BuildingType.Furnace => 1,
        BuildingType.InfantryCamp or BuildingType.LancerCamp or BuildingType.MarksmanCamp or BuildingType.Infirmary or BuildingType.Academy => 1,
        BuildingType.Shelter => 4,
        _ => 2,
    };

    /// <summary>The lowest furnace level at which a building type may be built at all.</summary>
    public static int UnlockFurnaceLevel(BuildingType t) => t switch
    {
        BuildingType.IronMine => 2,
        BuildingType.LancerCamp => 2,
        BuildingType.MarksmanCamp => 3,
        BuildingType.Infirmary => 2,
        BuildingType.Academy => 2,
        _ => 1,
    };

    /// <summary>Highest level a building may reach; capped by the furnace level (any
    /// other building needs a higher furnace to go higher).</summary>
    public static int MaxLevel(BuildingType t, int furnaceLevel)
        => t == BuildingType.Furnace ? MaxFurnaceLevel : furnaceLevel;

    // --- Costs and times ---

    /// <summary>Cost to build/upgrade a building up to level [level] (level >= 1),
    /// scaled by 1.6x per level.</summary>
    public static Cost CostFor(BuildingType t, int level)
    {
        var s = System.Math.Pow(1.6, level - 1);
        var c = new Cost();
        switch (t)
        {
            case BuildingType.Furnace: c.Wood = 300; c.Coal = 100; c.Iron = level >= 3 ? 50 : 0; break;
            case BuildingType.Shelter: c.Wood = 80; break;
            case BuildingType.HunterHut: c.Wood = 60; break;
            case BuildingType.Sawmill: c.Food = 60; break;
            case BuildingType.CoalMine: c.Wood = 100; c.Food = 50; break;
            case BuildingType.IronMine: c.Wood = 150; c.Coal = 50; break;
            case BuildingType.InfantryCamp: case BuildingType.LancerCamp: case BuildingType.MarksmanCamp:
                c.Wood = 150; c.Food = 100; break;
            case BuildingType.Infirmary: c.Wood = 200; c.Food = 150; break;
            case BuildingType.Academy: c.Wood = 300; c.Food = 200; c.Iron = 50; break;
        }
        c.Food = System.Math.Round(c.Food * s);
        c.Wood = System.Math.Round(c.Wood * s);
        c.Coal = System.Math.Round(c.Coal * s);
        c.Iron = System.Math.Round(c.Iron * s);
        return c;
    }

    /// <summary>Seconds to build/upgrade a building to level [level]: a base of 60 for the
    /// furnace, 30 for camps, infirmary and research centre, 20 for the rest, stretched
    /// by 1.5^(level-1).</summary>
    public static long BuildSeconds(BuildingType t, int level)
    {
        int baseSeconds = t == BuildingType.Furnace ? 60
            : (TroopConfig.IsCamp(t) || t == BuildingType.Infirmary || t == BuildingType.Academy) ? 30
            : 20;
        return (long)System.Math.Round(baseSeconds * System.Math.Pow(1.5, level - 1));
    }

    /// <summary>Per-hour rates granted by a productive building at level [level] (>= 1).</summary>
    public static Cost ProductionPerHour(BuildingType t, int level)
    {
        var r = new Cost();
        switch (t)
        {
            case BuildingType.HunterHut: r.Food = 300 * level; break;    // 5×level /min
            case BuildingType.Sawmill: r.Wood = 300 * level; break;
            case BuildingType.CoalMine: r.Coal = 120 * level; break;
            case BuildingType.IronMine: r.Iron = 60 * level; break;
        }
        return r;
    }

    /// <summary>Base survivor capacity, before any shelter levels.</summary>
    public const int BaseSurvivors = 5;
    /// <summary>Survivor capacity added by each shelter level.</summary>
    public const int SurvivorsPerShelterLevel = 5;
    /// <summary>Food consumption per survivor, per hour.</summary>
    public const double FoodPerSurvivorPerHour = 10;
    /// <summary>Coal burned by the furnace per furnace level per hour.</summary>
    public const double CoalBurnPerFurnaceLevelPerHour = 30;
}
