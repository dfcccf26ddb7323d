/*
 * Parses the current user's invite attribution records from JSON, one object or an array, into
 * objects that give a formatted registration time and a reward status label.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MelriVan.Services.Backend;

/// <summary>当前用户的邀请归因记录（客户端只读）。</summary>
public sealed class CastInviteRecord
{
    public long Id { get; set; }
    public string Account { get; set; } = string.Empty;
    /// <summary>
    /// Taken from "created_at", or from "createdAt" when the first key reads as 0.
    /// </summary>
    public long CreatedAt { get; set; }
    /// <summary>
    /// False shows as pending ("待处理") and true shows as points granted.
    /// </summary>
    public bool RewardGranted { get; set; }

    /// <summary>注册时间的友好展示。</summary>
    public string CreatedText => CastJson.TimeText(CreatedAt);

    /// <summary>奖励发放状态的人可读文本。</summary>
    public string RewardText => RewardGranted ? "已发放点歌点" : "待处理";

    /// <summary>解析邀请记录。</summary>
    public static CastInviteRecord Parse(JsonElement e) => new()
    {
        Id = CastJson.Int64(e, "intID"),
        Account = CastJson.Str(e, "account"),
        CreatedAt = CastJson.UnixOrRfc3339(e, "created_at") != 0
            ? CastJson.UnixOrRfc3339(e, "created_at")
            : CastJson.UnixOrRfc3339(e, "createdAt"),
        RewardGranted = CastJson.Bool(e, "reward_granted"),
    };

    /// <summary>解析邀请记录列表。</summary>
    public static List<CastInviteRecord> ParseList(JsonElement e)
    {
        // Input that is not an array gives an empty list instead of an error.
        List<CastInviteRecord> list = [];
        if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in e.EnumerateArray())
            {
                list.Add(Parse(item));
            }
        }

        return list;
    }
}
