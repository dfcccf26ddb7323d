/*
 * Keeps received notices in one JSON file under the application data folder (or DirOverride),
 * behind one process-wide lock. Read loads the file once and caches the result in _cache; every
 * public method reads through that cache, changes it in place and calls Write, which saves only
 * the cached instance. Add deduplicates by title and content, puts new items first and trims the
 * list to MaxItems. UnreadCount compares receive times against the LastSeenAtUtc mark that
 * MarkAllSeen sets, and ResetCache drops the cache so the next call reloads from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelriVan.Services;

/// <summary>
/// 本地公告仓库:持久化已收到的公告,供公告详情、历史公告与未读红点使用
/// 进程内缓存单例(_cache),所有读写经同一引用
/// </summary>
public static class NoticeStore
{
    private static readonly object Lock = new();
    private const int MaxItems = 200; // 本地只保留最近200条,超出裁剪最旧的

    // DirOverride 非空时文件落到该目录
    internal static string? DirOverride;
    /// <summary>
    /// Evaluated on every access, so a DirOverride change takes effect on the next Read or Write.
    /// </summary>
    private static string FilePath =>
        Path.Combine(DirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App.DataDirName), App.File.NoticesFileName);

    /// <summary>一条「已收到」的公告(落本地,供详情/历史查看)</summary>
    public sealed class StoredNotice
    {
        public long ServerId { get; set; }                 // 服务器 ID
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public bool Popup { get; set; }                    // 是否为弹窗公告
        public long SentAt { get; set; }                   // 服务器下发时间(Unix,秒)
        public DateTime ReceivedAt { get; set; } = DateTime.Now; // 本地收到时间
        [JsonIgnore] public bool PopupTagVisible => Popup; // 弹窗标签是否显示
        [JsonIgnore] public string TimeText                // 列表时间:优先服务器下发时间,否则用收到时间
        {
            get
            {
                // SentAt of zero or less counts as missing and falls back to ReceivedAt; an
                // out-of-range value makes FromUnixTimeSeconds throw, which is caught below.
                if (SentAt > 0)
                {
                    try
                    {
                        return DateTimeOffset.FromUnixTimeSeconds(SentAt).LocalDateTime.ToString(App.Time.NoticeListTimeFormat);
                    }
                    catch { /* 时间戳无效则退回收到时间 */ }
                }
                return ReceivedAt.ToString(App.Time.NoticeListTimeFormat);
            }
        }
    }

    private sealed class NoticeStorage
    {
        public List<StoredNotice> Items { get; set; } = new();
        /// <summary>
        /// DateTime.MinValue means the panel was never opened, so every stored notice counts as
        /// unread.
        /// </summary>
        public DateTime LastSeenAtUtc { get; set; } = DateTime.MinValue; // 用户看过公告面板的时间点
    }

    private static NoticeStorage? _cache;

    private static NoticeStorage Read()
    {
        if (_cache != null) return _cache;
        var storage = new NoticeStorage();
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding JSON null leaves the empty storage in place, and a missing Items
                // list is replaced with an empty one so callers never see null.
                storage = JsonSerializer.Deserialize<NoticeStorage>(File.ReadAllText(FilePath)) ?? storage;
                storage.Items ??= new List<StoredNotice>();
            }
        }
        catch (IOException) { return storage; } // 暂时读不了（如被占用）：不缓存，下次重读
        catch { /* 损坏则视作空文件 */ }
        // This is cached even when the file was corrupt, so the next Write replaces it. A file
        // that could not be read is not cached, and Write leaves it alone.
        _cache = storage;
        return storage;
    }

    private static void Write(NoticeStorage storage)
    {
        if (storage != _cache) return; // 未读到的文件不被空仓库覆盖
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(storage, new JsonSerializerOptions { WriteIndented = false }));
        }
        catch { /* 写失败不影响公告功能本身 */ }
    }

    /// <summary>
    /// 添加一条公告。按内容去重:title+content 比对,
    /// 同标题同内容只保留第一条。新增返回 true,已存在返回 false。
    /// </summary>
    public static bool Add(StoredNotice notice)
    {
        lock (Lock)
        {
            var storage = Read();
            // ServerId, Popup and the times play no part in the match, so the same text under a
            // new id is still rejected.
            if (storage.Items.Any(x => x.Title == notice.Title && x.Content == notice.Content))
                return false; // 内容已存在,跳过
            storage.Items.Insert(0, notice); // 新公告置顶,列表倒序展示
            // Newest items sit at the front, so cutting from index MaxItems drops the oldest: with
            // 201 items, the one item at index 200 is removed.
            if (storage.Items.Count > MaxItems) storage.Items.RemoveRange(MaxItems, storage.Items.Count - MaxItems);
            Write(storage);
            return true;
        }
    }

    /// <summary>批量添加,返回实际新增条数</summary>
    public static int AddRange(IEnumerable<StoredNotice> notices)
    {
        int n = 0;
        foreach (var notice in notices)
            if (Add(notice)) n++;
        return n;
    }

    /// <summary>取本地全部公告(新到的在前)</summary>
    public static IReadOnlyList<StoredNotice> All()
    {
        // Returns a copy so callers can enumerate it while other threads change the cached list.
        lock (Lock) return Read().Items.ToList();
    }

    /// <summary>本地未读数 = 最后打开面板之后新到的公告数(红点用)</summary>
    public static int UnreadCount()
    {
        lock (Lock)
        {
            var storage = Read();
            // ReceivedAt is converted to UTC before it is compared with the UTC mark.
            return storage.Items.Count(x => x.ReceivedAt.ToUniversalTime() > storage.LastSeenAtUtc);
        }
    }

    /// <summary>标记已读:用户打开公告面板时调用,红点清零</summary>
    public static void MarkAllSeen()
    {
        lock (Lock)
        {
            var storage = Read();
            storage.LastSeenAtUtc = DateTime.UtcNow;
            Write(storage);
        }
    }

    /// <summary>清空全部公告</summary>
    public static void Clear()
    {
        lock (Lock) { Read().Items.Clear(); Write(Read()); }
    }

    // 重置进程内缓存,下次读取时重新从文件加载
    internal static void ResetCache() => _cache = null;
}
