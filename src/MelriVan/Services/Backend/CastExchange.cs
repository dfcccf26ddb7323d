/*
 * Turns server JSON for a user's exchange records, one object or an array, into read-only objects
 * that carry display text. Parse reads each field through the CastJson helpers and falls back to a
 * second key name for the id and the creation time. It accepts admin images either as a JSON array
 * or as a string that holds one. The computed properties then build labels from Status and the
 * text fields. DetailText is empty exactly when HasRejectReason is true, so a view can show the
 * reason through RejectLine and the other details through DetailText.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MelriVan.Services.Backend;

/// <summary>用户兑换记录（客户端只读）。</summary>
public sealed class CastExchange
{
    public long Id { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public double PointsSpent { get; set; }
    /// <summary>兑换项类型。</summary>
    public int ItemType { get; set; }
    public string DeliverText { get; set; } = string.Empty;
    public string ContactInfo { get; set; } = string.Empty;
    /// <summary>拒绝(3)时的拒绝原因。</summary>
    public string RejectReason { get; set; } = string.Empty;
    public string Remark { get; set; } = string.Empty;
    /// <summary>
    /// The labels below read 1 as done, 2 as shipped, 3 as failed and 4 as cancelled, and any other
    /// value as in progress.
    /// </summary>
    public int Status { get; set; }
    /// <summary>
    /// Filled from "created_at", or from "createdAt" when the first key reads as 0.
    /// </summary>
    public long CreatedAt { get; set; }

    /// <summary>管理员返回图片列表。</summary>
    public List<string> AdminImages { get; set; } = [];

    /// <summary>兑换记录状态的人可读标签。</summary>
    public string StatusText => Status switch
    {
        1 => "完成",
        2 => "已发货",
        3 => "失败",
        4 => "已取消",
        _ => "处理中",
    };

    /// <summary>创建时间的友好展示。</summary>
    public string CreatedText => CastJson.TimeText(CreatedAt);

    /// <summary>消耗积分的展示文本。</summary>
    public string PointsText => "-" + CastJson.QtyText(PointsSpent);

    /// <summary>拒绝原因的展示文本（含前缀）。</summary>
    public string RejectLine => "拒绝原因：" + RejectReason;

    /// <summary>有拒绝原因时为空，否则为 <see cref="DetailLine"/>。</summary>
    public string DetailText => Status == 3 && !string.IsNullOrEmpty(RejectReason)
        ? string.Empty
        : DetailLine;

    /// <summary>依次取拒绝原因、配送内容、管理员图片数量、备注中第一个可用的作为详情。</summary>
    public string DetailLine
    {
        get
        {
            // The reject branch comes first, so a rejected record that also has delivery text
            // shows only its reason.
            if (Status == 3 && !string.IsNullOrEmpty(RejectReason))
            {
                return "拒绝原因：" + RejectReason + "。";
            }

            if (!string.IsNullOrEmpty(DeliverText))
            {
                return "配送内容：" + DeliverText + "。";
            }

            // Example: three images and no delivery text give "管理员返回了 3 张图片。".
            if (AdminImages.Count > 0)
            {
                return $"管理员返回了 {AdminImages.Count} 张图片。";
            }

            if (!string.IsNullOrEmpty(Remark))
            {
                return "备注：" + Remark + "。";
            }

            // Returns empty when none of the four sources has content.
            return string.Empty;
        }
    }

    /// <summary>是否带管理员返回的图片。</summary>
    public bool HasImages => AdminImages.Count > 0;

    /// <summary>图片数量的展示文本。</summary>
    public string ImagesText => $"共 {AdminImages.Count} 张图片。";

    /// <summary>兑换序号（1 起）。</summary>
    public int Index { get; set; }

    /// <summary>序号前缀（「{Index}号 」），Index≤0 时为空。</summary>
    public string IndexText => Index > 0 ? Index + "号 " : string.Empty;

    /// <summary>
    /// Only 0 counts as pending, even though StatusText shows every code outside 1 to 4 as in
    /// progress.
    /// </summary>
    public bool IsPending => Status == 0;
    public bool IsDelivered => Status == 2;
    public bool IsRejected => Status == 3;

    public bool IsDone => Status == 1;

    /// <summary>是否有拒绝原因（Rejected 状态下）。</summary>
    public bool HasRejectReason => Status == 3 && !string.IsNullOrEmpty(RejectReason);

    /// <summary>解析单条兑换记录。</summary>
    public static CastExchange Parse(JsonElement e)
    {
        // A nonzero "id" wins over "intID", and a nonzero "created_at" wins over "createdAt". The
        // winning helper is called twice.
        CastExchange item = new()
        {
            Id = CastJson.Int64(e, "id") is not 0 ? CastJson.Int64(e, "id") : CastJson.Int64(e, "intID"),
            ItemName = CastJson.Str(e, "item_name"),
            PointsSpent = CastJson.Num(e, "points_spent"),
            ItemType = CastJson.Int32(e, "item_type"),
            DeliverText = CastJson.Str(e, "deliver_text"),
            ContactInfo = CastJson.Str(e, "contact_info"),
            RejectReason = CastJson.Str(e, "reject_reason"),
            Remark = CastJson.Str(e, "remark"),
            Status = CastJson.Int32(e, "status"),
            CreatedAt = CastJson.UnixOrRfc3339(e, "created_at") != 0
                ? CastJson.UnixOrRfc3339(e, "created_at")
                : CastJson.UnixOrRfc3339(e, "createdAt"),
        };
        // When the key is absent, AdminImages keeps the empty list from its initializer.
        if (e.TryGetProperty("admin_images", out JsonElement ai))
        {
            // 服务器可能把 admin_images 编码为字符串 → 再解析（见 CastShopItem.CustomFields）
            JsonElement source = ai;
            if (ai.ValueKind == JsonValueKind.String)
            {
                // The string is parsed as its own JSON document, and Clone copies the root so it
                // stays usable after the using block disposes the document.
                try
                {
                    using JsonDocument doc =
                        JsonDocument.Parse(ai.GetString() ?? string.Empty);
                    source = doc.RootElement.Clone();
                }
                catch
                {
                    // A malformed string leaves an Undefined element, so the array check below
                    // fails and no images are added.
                    source = default;
                }
            }
            if (source.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement img in source.EnumerateArray())
                {
                    // Entries that are not strings, and empty strings, are skipped, so HasImages,
                    // ImagesText and DetailLine count only non-empty string entries.
                    if (img.ValueKind == JsonValueKind.String)
                    {
                        string? image = img.GetString();
                        if (image != null && image.Length > 0)
                        {
                            item.AdminImages.Add(image);
                        }
                    }
                }
            }
        }

        return item;
    }

    /// <summary>解析兑换记录数组。</summary>
    public static List<CastExchange> ParseList(JsonElement e)
    {
        // Input that is not an array gives an empty list, and each element goes through Parse in
        // order.
        List<CastExchange> list = [];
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
