/*
 * Fixed alliance rally limits: how long a rally waits and its maximum team size.
 */
namespace MyGame.Shared
{
    // ---------- 联盟 ----------

    public static class RallyConfig
    {
        public const long WaitSeconds = 60;      // 发起集结后的等待时间
        public const int MaxMembers = 10;        // 一队上限（含发起人）
    }
}
