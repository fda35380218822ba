/*
 * Caches translations in a dictionary, guarded by a lock in TryGet and Set, and backs it with an
 * append-only JSON Lines file so entries survive restarts. Each request's fields are hashed into
 * one key. Load replays the file at construction, so the last line written for a key wins. When
 * the dictionary grows past 5000 entries, the file is rewritten from the newest 5000. I/O failures
 * in Load and Set are swallowed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace TgTranslateDemo;

internal sealed class TranslationCacheStore
{
    private const int MaxEntries = 5000;
    private const int MaxTranslationLength = 16_000;
    private readonly string _filePath;
    private readonly object _sync = new();
    private readonly Dictionary<string, CacheEntry> _entries = new(StringComparer.Ordinal);
    public TranslationCacheStore(string profileDataFolder, ChatPlatform platform, string accountId)
    {
        _filePath = Path.Combine(profileDataFolder, "translation-cache-v1.jsonl");
        Load();
    }

    public bool TryGet(
        ChatPlatform platform,
        string accountId,
        string purpose,
        string chatId,
        string messageKey,
        string text,
        string sourceLanguage,
        string targetLanguage,
        string engine,
        out string translation)
    {
        var key = CreateKey(platform, accountId, purpose, chatId, messageKey, text, sourceLanguage, targetLanguage, engine);
        lock (_sync)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                translation = entry.Translation;
                return true;
            }
        }
        translation = string.Empty;
        return false;
    }

    public void Set(
        ChatPlatform platform,
        string accountId,
        string purpose,
        string chatId,
        string messageKey,
        string text,
        string sourceLanguage,
        string targetLanguage,
        string engine,
        string translation)
    {
        // Blank or over-long translations are never cached. Load applies the same length rule, so
        // such lines would be dropped anyway.
        if (string.IsNullOrWhiteSpace(translation) || translation.Length > MaxTranslationLength) return;
        var key = CreateKey(platform, accountId, purpose, chatId, messageKey, text, sourceLanguage, targetLanguage, engine);
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                var entry = new CacheEntry(key, translation, DateTime.UtcNow);
                // If this append throws, the dictionary is left unchanged, so memory never holds
                // an entry the file lacks. IOExceptions from Compact are caught below as well.
                File.AppendAllText(_filePath,
                    JsonSerializer.Serialize(entry) + Environment.NewLine,
                    new UTF8Encoding(false));
                _entries[key] = entry;
                // Example: with 5000 entries, adding a new key makes 5001, and Compact drops the
                // single oldest by UpdatedUtc. Overwriting an existing key keeps the count the
                // same and only adds a file line.
                if (_entries.Count > MaxEntries) Compact();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Cache is an optimization only; translation and message delivery must continue.
            }
        }
    }

    private void Load()
    {
        try
        {
            // A missing file, or one larger than 128 MiB, leaves the cache empty instead of being
            // read.
            if (!File.Exists(_filePath) || new FileInfo(_filePath).Length > 128L * 1024 * 1024) return;
            var cutoff = DateTime.UtcNow.AddDays(-180);
            foreach (var line in File.ReadLines(_filePath))
            {
                // Blank lines and lines over 100,000 characters are skipped. Below, entries older
                // than 180 days, keys that are not 64 characters long (the SHA-256 hex length) and
                // invalid translations are filtered out.
                if (string.IsNullOrWhiteSpace(line) || line.Length > 100_000) continue;
                try
                {
                    var entry = JsonSerializer.Deserialize<CacheEntry>(line);
                    if (entry is null || entry.Key.Length != 64
                        || string.IsNullOrWhiteSpace(entry.Translation)
                        || entry.Translation.Length > MaxTranslationLength
                        || entry.UpdatedUtc < cutoff)
                        continue;
                    // Assignment rather than Add lets a later line for the same key replace
                    // earlier ones, matching append order.
                    _entries[entry.Key] = entry;
                }
                catch (Exception ex) when (ex is JsonException or NotSupportedException)
                {
                    // Ignore a damaged line so valid cached translations remain usable.
                }
            }

            // 加载时只保留最新的 MaxEntries 条，与 Compact() 的条数上限一致。
            var latest = _entries.Values
                .OrderByDescending(entry => entry.UpdatedUtc)
                .Take(MaxEntries)
                .ToArray();
            _entries.Clear();
            foreach (var entry in latest) _entries.Add(entry.Key, entry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A read failure partway through discards whatever had been loaded.
            _entries.Clear();
        }
    }
    private void Compact()
    {
        var entries = _entries.Values
            .OrderByDescending(entry => entry.UpdatedUtc)
            .Take(MaxEntries)
            .ToArray();
        // Writing a temp file and then moving it over the log means a failure while writing leaves
        // the old file in place.
        var tempPath = _filePath + ".tmp";
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            foreach (var entry in entries)
                writer.WriteLine(JsonSerializer.Serialize(entry));
        }
        File.Move(tempPath, _filePath, overwrite: true);
        _entries.Clear();
        foreach (var entry in entries) _entries.Add(entry.Key, entry);
    }

    private static string CreateKey(
        ChatPlatform platform,
        string accountId,
        string purpose,
        string chatId,
        string messageKey,
        string text,
        string sourceLanguage,
        string targetLanguage,
        string engine)
    {
        // Serializing the fields as a JSON array keeps their boundaries, so "ab","c" and "a","bc"
        // produce different material. The hash comes back as 64 uppercase hex characters.
        var material = JsonSerializer.Serialize(new[]
        {
            platform.ToString(), accountId, purpose, chatId, messageKey,
            text, sourceLanguage, targetLanguage, engine
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    private sealed record CacheEntry(string Key, string Translation, DateTime UpdatedUtc);
}
