using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace AlveNix.Core.Services.Gmail;

/// <summary>
/// 把 Gmail 的「消息 ID」映射到一个稳定的、在每个文件夹内单调递增的「uid」数字.
/// Gmail API 是无状态的, 不像 IMAP 那样自带 UID. 这个类为每个 Gmail ID 分配
/// 一个稳定的 uid, 并能从 uid 反查回 Gmail ID.
///
/// 持久化是为了让 uid 在多次会话中保持稳定. 下一个可用 uid 也会持久化. 文件
/// 丢失/损坏只是一次性的冷启动(uid 从基于当前时间的偏移重新开始) —— 属于正常降级.
/// </summary>
public sealed class GmailUidMap
{
    private readonly string? _filePath;
    private readonly object _lock = new();
    // folder → 消息 ID → uid; folder → uid → 消息 ID (反向供 Resolve 使用)
    private Dictionary<string, Dictionary<string, uint>> _idToUid = new();
    private Dictionary<string, Dictionary<uint, string>> _uidToId = new();
    private uint _nextUid = 1;
    private bool _dirty;

    /// <param name="filePath">
    /// JSON 持久化路径; null = 仅内存, 不持久化.
    /// 构造时会读取已有文件.
    /// </param>
    public GmailUidMap(string? filePath)
    {
        _filePath = filePath;
        Load();
    }

    /// <summary>返回该消息在文件夹内的稳定 uid; 新条目会被分配一个并标记为脏数据.</summary>
    public uint GetOrCreate(string folder, string gmailId)
    {
        lock (_lock)
        {
            if (!_idToUid.TryGetValue(folder, out var ids))
            {
                _idToUid[folder] = ids = new Dictionary<string, uint>();
                _uidToId[folder] = new Dictionary<uint, string>();
            }

            if (ids.TryGetValue(gmailId, out var existing))
                return existing;

            // The counter is shared across all folders, so a uid is unique map-wide, not just
            // within its folder; it is never reused after a save.
            var uid = _nextUid++;
            ids[gmailId] = uid;
            _uidToId[folder][uid] = gmailId;
            _dirty = true;
            return uid;
        }
    }

    /// <summary>从 uid 反查 Gmail ID; 未知时返回 null.</summary>
    public string? Resolve(string folder, uint uid)
    {
        lock (_lock)
        {
            return _uidToId.TryGetValue(folder, out var uids)
                && uids.TryGetValue(uid, out var id)
                ? id : null;
        }
    }

    /// <summary>快照自上次保存以来的 dirty 状态;必要时写入磁盘(原子性临时文件+移动).</summary>
    public void SaveIfChanged()
    {
        if (_filePath == null) return;
        string json;
        lock (_lock)
        {
            if (!_dirty) return;
            json = JsonSerializer.Serialize(new Stored
            {
                NextUid = _nextUid,
                Folders = _idToUid,
            });
            // The flag is cleared before writing so an entry added during the write marks the map
            // dirty again rather than being lost.
            _dirty = false;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, json);
            // Writing to a temporary file and then moving it over the target means a crash
            // mid-write leaves the old file intact rather than a truncated one.
            File.Move(tmp, _filePath, overwrite: true);
        }
        catch
        {
            // 保存失败 → 重新标记为脏数据, 下次调用时重试.
            lock (_lock) _dirty = true;
        }
    }

    private void Load()
    {
        if (_filePath == null) return;
        if (!File.Exists(_filePath)) { _nextUid = FreshStart(); return; }
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_filePath));
            if (stored?.Folders == null) { _nextUid = FreshStart(); return; }
            _idToUid = stored.Folders;
            _uidToId = new Dictionary<string, Dictionary<uint, string>>();
            uint max = 0;
            // The reverse map is not stored; it is rebuilt here from the forward map so the two
            // can never disagree on disk.
            foreach (var (folder, ids) in _idToUid)
            {
                var uids = _uidToId[folder] = new Dictionary<uint, string>();
                foreach (var (id, uid) in ids)
                {
                    uids[uid] = id;
                    if (uid > max) max = uid;
                }
            }
            // Taking the larger value guards against a stored NextUid lower than a uid already
            // handed out, e.g. NextUid 5 with a max uid of 9 gives 10.
            _nextUid = Math.Max(stored.NextUid, max + 1);
        }
        catch
        {
            // 文件损坏 → 清理状态, 以新的状态重新开始. uid 会简单地从
            // FreshStart 偏移重新开始.
            _idToUid = new();
            _uidToId = new();
            _nextUid = FreshStart();
        }
    }

    // 启动时使用 Unix 时间作为种子, 使下一个 uid 值(理论上)比以前产生的
    // 值都大, 而不是每次都从 1 开始计数.
    private static uint FreshStart()
        => (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() & 0x7FFFFFFF);

    /// <summary>
    /// Only the forward map and the counter are serialized; Load derives everything else.
    /// </summary>
    private sealed class Stored
    {
        public uint NextUid { get; set; }
        public Dictionary<string, Dictionary<string, uint>>? Folders { get; set; }
    }
}
