/*
 * Plain data shapes for the alliance feature: an alliance record holding its members, chat, help
 * requests and rallies; a short summary for listing; an action message whose type decides which
 * fields matter; and a response carrying results and server time.
 */
using System.Collections.Generic;

namespace MyGame.Shared;

public class AllianceMember
{
    public long Uid;
    public string Name;
    public long JoinedAt;
    public int Contribution;
}

public class ChatMessage
{
    public int Id;
    public long Uid;
    public string Name;
    public string Text;
    public long Time;
}

public class HelpRequest
{
    public int Id;
    public long Uid;
    public string Name;
    public int BuildingId;
    public string What;   // 建造 培训 科技
    public long Total;    // 总秒数
    public long FinishAt;
    public int Helps;     // 已帮过的次数
    /// <summary>
    /// Uids of players who helped this request, kept alongside the Helps count.
    /// </summary>
    public List<long> Helpers = new();
}

public class AllianceInfo
{
    public int Id;
    public string Name;
    public string Tag;
    public long LeaderId;
    public List<AllianceMember> Members = new();
    public List<ChatMessage> Chat = new();
    public List<HelpRequest> Helps = new();
    public List<Rally> Rallies = new();
}

public class AllianceSummary
{
    public int Id; public string Name; public string Tag;
    /// <summary>
    /// Members here is a head count, not the member list.
    /// </summary>
    public int Members; public string LeaderName;
}

public class AllianceAction
{
    /// <summary>
    /// Chooses which of the following fields carry meaning for this action.
    /// </summary>
    public AllianceActionType Type;
    public string Name;          // create / setTag
    public string Tag;
    public int AllianceId;
    public long Uid;             // invite accept / promote / kick
    public string Text;          // chat
    public int RequestId;        // help
    public int TargetId;
    public int RallyId;
    public int[] Troops;
}

public class AllianceResponse
{
    public bool Ok;
    public string Error;
    public string Info;
    public long MyUid;
    public AllianceInfo Mine;
    public List<AllianceSummary> List;
    public long ServerTime;      // 驱动互帮倒计时视觉
}
