/*
 * Tracks countable player actions and turns them into main-line and daily task rewards. Bump adds
 * to both a lifetime Stats array and a DailyStats array. The daily array and the DailyClaimed set
 * are wiped whenever the day number from Day(now) differs from DailyDay. Readers such as DailyStat
 * and DailyClaimed treat a stale DailyDay as zero progress without changing state, while Bump and
 * ClaimDaily roll the day over first. Claim methods return null on success or an error message,
 * and on success fill info with the reward text through Grant.
 */
namespace MyGame.Shared
{
    public static class TaskLogic
    {
        /// <summary>
        /// Whole-day index since time zero; two times share a day only when integer division by
        /// DaySeconds gives the same value.
        /// </summary>
        public static long Day(long now)
        {
            return now / TaskConfig.DaySeconds;
        }

        /// <summary>
        /// Grows either counter array to StatCount and keeps existing values, so indexing by any
        /// StatType is valid even for state saved with fewer stats.
        /// </summary>
        static void EnsureArrays(PlayerState s)
        {
            if (s.Stats == null || s.Stats.Length < TaskConfig.StatCount) System.Array.Resize(ref s.Stats, TaskConfig.StatCount);
            if (s.DailyStats == null || s.DailyStats.Length < TaskConfig.StatCount) System.Array.Resize(ref s.DailyStats, TaskConfig.StatCount);
        }

        static void EnsureDay(PlayerState s, long now)
        {
            EnsureArrays(s);
            long today = Day(now);
            if (s.DailyDay == today) return;                  // 同一天
            // A new day starts with empty daily counters and forgets which daily rewards were
            // claimed.
            s.DailyDay = today;
            s.DailyStats = new long[TaskConfig.StatCount];
            s.DailyClaimed.Clear();
        }

        // 玩家做了一件可计数的事
        public static void Bump(PlayerState s, StatType stat, long amount, long now)
        {
            // Rolling the day over first keeps yesterday's daily counts out of today's.
            EnsureDay(s, now);
            s.Stats[(int)stat] += amount;
            s.DailyStats[(int)stat] += amount;
        }

        public static long Stat(PlayerState s, StatType stat)
        {
            // A missing or short array reads as 0 instead of failing.
            if (s.Stats == null || (int)stat >= s.Stats.Length) return 0;
            return s.Stats[(int)stat];
        }

        public static long DailyStat(PlayerState s, StatType stat, long now)
        {
            // Counters from an earlier day read as 0 even before anything has rolled the day over.
            if (s.DailyDay != Day(now) || s.DailyStats == null || (int)stat >= s.DailyStats.Length) return 0;
            return s.DailyStats[(int)stat];
        }

        public static bool DailyClaimed(PlayerState s, int id, long now)
        {
            return s.DailyDay == Day(now) && s.DailyClaimed.Contains(id);
        }

        public static TaskDef CurrentMain(PlayerState s)
        {
            // Once past the last main task there is nothing left to claim, and callers get null.
            if (s.MainTask >= TaskConfig.MainTasks.Length) return null;
            return TaskConfig.MainTasks[s.MainTask];
        }

        // 某日常任务的进度；全勤那条看「今天已领了几条」
        public static long DailyProgress(PlayerState s, TaskDef t, long now)
        {
            if (t.Id == TaskConfig.AllDailyBonusId)
            {
                int n = 0;
                // Three daily tasks claimed today give progress 3, which is compared against the
                // bonus task's Target.
                foreach (var d in TaskConfig.DailyTasks)
                    if (DailyClaimed(s, d.Id, now)) n++;
                return n;
            }
            return DailyStat(s, t.Stat, now);
        }

        public static bool AnyClaimable(PlayerState s, long now)
        {
            var main = CurrentMain(s);
            // Any one satisfied condition is enough; the main task counts when its own Progress
            // reaches Target.
            if (main != null && main.Progress(s) >= main.Target) return true;
            foreach (var t in TaskConfig.DailyTasks)
                if (!DailyClaimed(s, t.Id, now) && DailyProgress(s, t, now) >= t.Target) return true;
            // The all-daily bonus is checked on its own, separately from the DailyTasks loop.
            var all = TaskConfig.AllDailyBonus;
            return !DailyClaimed(s, all.Id, now) && DailyProgress(s, all, now) >= all.Target;
        }

        static void Grant(PlayerState s, TaskDef t, out string info)
        {
            // Rewards are added directly to the player's stocks, recruit tickets and hero XP.
            s.Food += t.Reward.Food;
            s.Wood += t.Reward.Wood;
            s.Coal += t.Reward.Coal;
            s.Iron += t.Reward.Iron;
            s.RecruitTickets += t.Tickets;
            s.HeroXp += t.Xp;
            info = "完成「" + t.Name + "」，获得：" + TaskConfig.RewardText(t);
        }

        public static string ClaimMain(PlayerState s, out string info)
        {
            info = null;
            var t = CurrentMain(s);
            if (t == null) return "主线任务已全部完成";
            if (t.Progress(s) < t.Target) return "任务还没完成";
            Grant(s, t, out info);
            // Advancing the index after granting makes each main task claimable once and exposes
            // the next one.
            s.MainTask++;
            return null;
        }

        public static string ClaimDaily(PlayerState s, int id, long now, out string info)
        {
            info = null;
            TaskDef t = null;
            // Linear search; if ids repeat, the last match wins.
            foreach (var d in TaskConfig.DailyTasks)
                if (d.Id == id) t = d;
            // The bonus id resolves to the bonus task, ahead of any daily task that has the same
            // id.
            if (id == TaskConfig.AllDailyBonusId) t = TaskConfig.AllDailyBonus;
            if (t == null) return "任务不存在";
            // Rolls the day over before the claimed check, so yesterday's claims do not block
            // today.
            EnsureDay(s, now);
            if (s.DailyClaimed.Contains(id)) return "今天已经领过了";
            if (DailyProgress(s, t, now) < t.Target) return "任务还没完成";
            Grant(s, t, out info);
            // Recording the id makes a second claim the same day fail, and counts toward the bonus
            // task's progress.
            s.DailyClaimed.Add(id);
            return null;
        }
    }
}
