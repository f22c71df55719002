using System;

namespace MyGame.Shared;

/// <summary>The three tiered units. A slot is <c>(tier-1)*3 + type</c>, so a player's
/// troops live in a flat 15-element array; old saves are padded on load.</summary>
public static class TroopConfig
{
    public const int TypeCount = 3;
    public const int MaxTier = 5;
    /// <summary>
    /// 3 types × 5 tiers = 15 slots. Changing either constant moves every saved slot index.
    /// </summary>
    public const int SlotCount = TypeCount * MaxTier;
    public const int MaxBattleRounds = 10;
    public const double CounterBonus = 1.5;
    public const int MaxReports = 5;

    /// <summary>
    /// Every unmatched value, including out-of-range ones, falls to the default arm.
    /// </summary>
    public static string Name(TroopType t) => t switch
    {
        TroopType.Lancer => "枪兵",
        TroopType.Marksman => "弓兵",
        _ => "盾兵",
    };

    public static BuildingType Camp(TroopType t) => t switch
    {
        TroopType.Lancer => BuildingType.LancerCamp,
        TroopType.Marksman => BuildingType.MarksmanCamp,
        _ => BuildingType.InfantryCamp,
    };

    public static bool IsCamp(BuildingType b) => b is BuildingType.InfantryCamp or BuildingType.LancerCamp or BuildingType.MarksmanCamp;

    // --- Slots and tiers ---

    /// <summary>Array slot for a type at a tier (1-based).</summary>
    public static int Slot(TroopType t, int tier) => (tier - 1) * TypeCount + (int)t;

    /// <summary>
    /// Inverse of Slot. For example, slot 7 is type 1 at tier 7/3+1 = 3.
    /// </summary>
    public static TroopType TypeOf(int slot) => (TroopType)(slot % TypeCount);

    /// <summary>1-based tier of a slot.</summary>
    public static int TierOf(int slot) => slot / TypeCount + 1;

    public static string SlotName(int slot) => Name(TypeOf(slot)) + " T" + TierOf(slot);

    /// <summary>Camp level needed to train a tier; T1 needs 1, each tier needs 2 more.</summary>
    public static int UnlockCampLevel(int tier) => 2 * tier - 1;

    /// <summary>Highest tier a camp of this level can train.</summary>
    public static int MaxTierFor(int campLevel) => Math.Min(MaxTier, (campLevel + 1) / 2);

    /// <summary>Each tier up is 50% stronger in combat and slower to train.</summary>
    static double TierStat(int tier) => 1 + 0.5 * (tier - 1);

    /// <summary>
    /// Cost grows faster than stats, 3.4× against 3× at T5.
    /// </summary>
    static double TierCost(int tier) => 1 + 0.6 * (tier - 1);

    /// <summary>Pads a saved troop array up to the current slot count.</summary>
    public static int[] Normalize(int[] a)
    {
        // Returns the same array instance when the length already matches, so callers may share
        // it. A longer array is truncated, and null gives all zeros.
        if (a != null && a.Length == SlotCount) return a;
        var n = new int[SlotCount];
        if (a != null) Array.Copy(a, n, Math.Min(a.Length, SlotCount));
        return n;
    }

    /// <summary>How many troops of a type, across all tiers.</summary>
    public static int TypeTotal(int[] troops, TroopType t)
    {
        int n = 0;
        // Steps by TypeCount from the type's tier-1 slot, so it touches exactly that type's slots.
        for (int i = (int)t; i < troops.Length; i += TypeCount) n += troops[i];
        return n;
    }

    /// <summary>Per-type totals over a troop array.</summary>
    public static int[] ByType(int[] troops)
    {
        var r = new int[TypeCount];
        for (int t = 0; t < TypeCount; t++) r[t] = TypeTotal(troops, (TroopType)t);
        return r;
    }

    /// <summary>Re-slot a per-type selection at the highest tiers the player has.</summary>
    public static int[] PickHighest(int[] have, int[] perType)
    {
        var r = new int[SlotCount];
        for (int t = 0; t < TypeCount; t++)
        {
            int want = perType[t];
            // Fills each type from the top tier down and stops once the request is met. If the
            // player owns fewer than requested, the result holds only what exists. Slots past the
            // end of a short `have` array count as zero.
            for (int tier = MaxTier; tier >= 1 && want > 0; tier--)
            {
                int s = Slot((TroopType)t, tier);
                int take = Math.Min(want, s < have.Length ? have[s] : 0);
                r[s] = take;
                want -= take;
            }
        }
        return r;
    }

    /// <summary>A squad for one slot, stat-scaled by tier.</summary>
    public static Squad Unit(int slot)
    {
        var s = Unit(TypeOf(slot));
        // Tier 3 gives k = 2, so a Lancer's base Atk of 14 becomes 28.
        double k = TierStat(TierOf(slot));
        s.Slot = slot;
        s.Name = SlotName(slot);
        s.Atk *= k;
        s.Def *= k;
        s.Hp *= k;
        return s;
    }

    public static Cost SlotCost(int slot) => UnitCost(TypeOf(slot), TierOf(slot));

    /// <summary>Cost of one unit at a tier.</summary>
    public static Cost UnitCost(TroopType t, int tier)
    {
        var c = UnitCost(t);
        // Math.Round rounds midpoints to even. At T5, k = 3.4, so 12 Food becomes 40.8, which
        // rounds to 41.
        double k = TierCost(tier);
        return new Cost { Food = Math.Round(c.Food * k), Wood = Math.Round(c.Wood * k), Coal = Math.Round(c.Coal * k), Iron = Math.Round(c.Iron * k) };
    }

    public static Squad Unit(TroopType t) => t switch
    {
        TroopType.Lancer => new Squad { Type = (int)t, Name = Name(t), Atk = 14, Def = 10, Hp = 24 },
        TroopType.Marksman => new Squad { Type = (int)t, Name = Name(t), Atk = 18, Def = 6, Hp = 18 },
        _ => new Squad { Type = (int)t, Name = Name(t), Atk = 10, Def = 15, Hp = 30 },
    };

    /// <summary>Cost of one unit.</summary>
    public static Cost UnitCost(TroopType t) => t switch
    {
        TroopType.Lancer => new Cost { Food = 12, Wood = 6, Iron = 1 },
        TroopType.Marksman => new Cost { Food = 10, Wood = 10, Iron = 1 },
        _ => new Cost { Food = 12, Wood = 8 },
    };

    /// <summary>
    /// No rounding here, so a fractional n leaves fractional amounts.
    /// </summary>
    public static Cost Times(Cost c, double n) => new() { Food = c.Food * n, Wood = c.Wood * n, Coal = c.Coal * n, Iron = c.Iron * n };

    /// <summary>Training batch limit per camp level; L5 camp = 250 per batch.</summary>
    public static int MaxBatch(int campLevel) => 50 * campLevel;

    /// <summary>Seconds to train a batch.</summary>
    public static long TrainSeconds(int count, int campLevel, int tier) => (long)Math.Ceiling(count * 3.0 * TierStat(tier) / (1 + 0.25 * (campLevel - 1)));

    /// <summary>Attack multiplier when a type hard-counters another: shield > spear > crossbow > shield.</summary>
    public static double Counter(int attacker, int defender)
    {
        if (attacker < 0 || defender < 0) return 1.0;
        // A type beats the type one value above it, wrapping round, so with three types the last
        // value beats 0. Any negative index means no type and gives a neutral 1.0.
        int beats = (attacker + 1) % TypeCount;
        return beats == defender ? CounterBonus : 1.0;
    }

    /// <summary>What this type beats, for the counter explanation text.</summary>
    public static string Beats(TroopType t) => Name((TroopType)((int)(t + 1) % TypeCount));

    // --- Monsters ---

    /// <summary>Monster level → the troop type it fights as.</summary>
    public static TroopType MonsterType(int level) => (TroopType)((level - 1) % TypeCount);

    /// <summary>
    /// The type cycles with level, so levels 1 and 4 fight as the same type.
    /// </summary>
    public static string MonsterName(int level) => MonsterType(level) switch
    {
        TroopType.Lancer => "冰狼群",
        TroopType.Marksman => "雪怪群",
        _ => "雪熊群",
    };

    public static Squad Monster(int level)
    {
        // Each level adds 15% to stats. Level 3 gives k = 1.3 and a count of 20 + 15×2 = 50.
        double k = 1.0 + 0.15 * (level - 1);
        var t = Unit(MonsterType(level));
        return new Squad
        {
            Type = t.Type,
            Name = MonsterName(level),
            Count = 20 + SlotCount * (level - 1),
            Atk = t.Atk * 0.8 * k,
            Def = t.Def * 0.6 * k,
            Hp = t.Hp * 0.8 * k,
        };
    }

    public static Cost Loot(int level) => new()
    {
        Food = 300 * level,
        Wood = 300 * level,
        Coal = 80 * level,
        Iron = 40 * level,
    };

    /// <summary>Hero xp per monster won.</summary>
    public static double LootXp(int level) => 50.0 * level;

    /// <summary>Rough strength value for a squad.</summary>
    public static double Power(Squad s) => Math.Round(s.Count * (s.Atk * 3 + s.Def * 2 + s.Hp * 0.5) / 10);
}
