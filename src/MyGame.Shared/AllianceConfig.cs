/*
 * Fixed alliance limits, plus the seconds one help cuts from a timed task.
 */
using System;

namespace MyGame.Shared;

public static class AllianceConfig
{
    public const int MaxMembers = 30;
    public const int MaxChat = 50;
    public const int MaxChatLength = 200;
    public const int MaxHelps = 10;
    public const long MinHelpSeconds = 5;
    public const double HelpFraction = 0.05; // 互帮每次砍总时间 5%，下限 5s

    /// <summary>
    /// E.g. 600 total gives 30; 60 gives 3, raised to 5.
    /// </summary>
    public static long HelpSeconds(long total) => Math.Max(MinHelpSeconds, (long)Math.Round(total * HelpFraction));
}
