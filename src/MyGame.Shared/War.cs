/*
 * Holds player-versus-player tuning constants and the newbie-protection rule; Protected returns
 * true for furnace levels below 3, that is levels 0 to 2.
 */
namespace MyGame.Shared
{
    public static class PvpConfig
    {
        public const int ProtectedBelowFurnace = 3; // 火炉3级以下新手保护
        public const double PlunderFraction = 0.2;  // 可掠夺：被攻方库存的20%
        public const double ProtectedPerFurnaceLevel = 1000; // 保护资源：每级火炉
        public const double DefBonusPerFurnaceLevel = 0.05;   // 防守方加成：每级火炉
        public const int InfirmaryPerLevel = 200;  // 医院容量：每级
        public const double HealCostFraction = 0.5; // 治疗消耗比例
        public const double HealSecondsPerTroop = 1; // 治疗耗时：每个重伤兵的秒数

        public static bool Protected(int furnaceLevel) => furnaceLevel < ProtectedBelowFurnace;
    }
}
