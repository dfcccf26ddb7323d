/*
 * Reads the data object of an exchange order response, and records through two flags whether the
 * server also sent an updated points balance and an updated stock.
 */
using System.Text.Json;

namespace MelriVan.Services.Backend;

/// <summary>兑换下单响应。</summary>
public sealed class CastExchangeResult
{
    public long Id { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string DeliverText { get; set; } = string.Empty;
    public int Status { get; set; }
    public double NewPoints { get; set; }
    public long NewStock { get; set; }
    /// <summary>
    /// The flags let a caller tell an absent value from a real 0 in NewPoints or NewStock.
    /// </summary>
    public bool HasNewPoints { get; set; }
    public bool HasNewStock { get; set; }

    /// <summary>解析下单响应 data 对象。</summary>
    public static CastExchangeResult Parse(JsonElement e)
    {
        // Unlike CastExchange.Parse, the id is read from "intID" only, with no "id" fallback.
        CastExchangeResult item = new()
        {
            Id = CastJson.Int64(e, "intID"),
            ItemName = CastJson.Str(e, "item_name"),
            DeliverText = CastJson.Str(e, "deliver_text"),
            Status = CastJson.Int32(e, "status"),
        };
        // Only the key's presence is checked, so the flag is set whatever value the key holds, and
        // CastJson.Num decides the number.
        if (e.TryGetProperty("new_points", out _))
        {
            item.NewPoints = CastJson.Num(e, "new_points");
            item.HasNewPoints = true;
        }

        if (e.TryGetProperty("new_stock", out _))
        {
            item.NewStock = CastJson.Int64(e, "new_stock");
            item.HasNewStock = true;
        }

        return item;
    }
}
