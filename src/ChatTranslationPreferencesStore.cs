/*
 * Persists per-chat translation overrides for one account in a single JSON file in the account
 * folder, keyed by a SHA-256 digest of platform, account and chat ID. Load and Save each take a
 * lock and reread the whole file. Save writes the full map back through a temporary file that
 * replaces the original. A chat that switches back to global settings loses its entry rather than
 * storing a marker.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;

namespace TgTranslateDemo;

internal sealed class ChatTranslationPreferencesStore
{
    /// <summary>
    /// Files whose stored version differs are read as empty, so the next Save rewrites them at this
    /// version holding only the saved chat.
    /// </summary>
    private const int CurrentVersion = 1;
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly string _scope;
    /// <summary>
    /// Serializes the read-modify-write in Save against Load within this instance.
    /// </summary>
    private readonly object _gate = new();

    public ChatTranslationPreferencesStore(
        string accountFolder,
        ChatPlatform platform,
        string accountId)
    {
        _path = Path.Combine(
            accountFolder,
            "chat-translation-preferences.json");
        // NUL separators keep the hashed input unambiguous: otherwise account "ab" with chat "c"
        // and account "a" with chat "bc" would both hash the same text.
        _scope = platform + "\0" + accountId + "\0";
    }

    public ChatTranslationPreferences? Load(string chatId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(chatId);
        lock (_gate)
        {
            var entries = ReadEntries();
            return entries.TryGetValue(GetKey(chatId), out var value)
                ? value
                : null;
        }
    }

    public void Save(
        string chatId,
        ChatTranslationPreferences preferences)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(chatId);
        ArgumentNullException.ThrowIfNull(preferences);

        lock (_gate)
        {
            var entries = ReadEntries(throwOnReadFailure: true);
            var key = GetKey(chatId);
            if (preferences.UseGlobalSettings)
                entries.Remove(key);
            else
                entries[key] = preferences;

            Directory.CreateDirectory(
                Path.GetDirectoryName(_path)!);
            // Writing to a unique temp file and then moving it over the target means a failed
            // write leaves the existing file untouched; the finally block deletes the temp file
            // only when the write or the move failed.
            var tempPath = _path + "." + Guid.NewGuid()
                .ToString("N") + ".tmp";
            try
            {
                var payload = new PreferencesFile(
                    CurrentVersion,
                    entries);
                var bytes = JsonSerializer
                    .SerializeToUtf8Bytes(
                        payload,
                        SerializerOptions);
                File.WriteAllBytes(tempPath, bytes);
                File.Move(tempPath, _path, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }
    }

    private Dictionary<
        string,
        ChatTranslationPreferences> ReadEntries(bool throwOnReadFailure = false)
    {
        // A missing file is the first-run case and yields an empty ordinal map.
        if (!File.Exists(_path))
            return new(StringComparer.Ordinal);

        try
        {
            var payload = JsonSerializer
                .Deserialize<PreferencesFile>(
                    File.ReadAllBytes(_path),
                    SerializerOptions);
            return payload is null
                || payload.Version != CurrentVersion
                || payload.Chats is null
                    ? new(StringComparer.Ordinal)
                    : new(
                        payload.Chats,
                        StringComparer.Ordinal);
        }
        catch (Exception exception) when (
            exception is JsonException
            || (!throwOnReadFailure && exception is IOException or UnauthorizedAccessException))
        {
            // Parse failures, and read failures for Load, yield an empty map. Save lets a read
            // failure through, so a locked file is not overwritten and other chats' overrides stay.
            return new(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters, so the file holds digests rather than raw chat IDs.
    /// </summary>
    private string GetKey(string chatId)
    {
        var hash = System.Security.Cryptography
            .SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(
                    _scope + chatId));
        return Convert.ToHexString(hash);
    }

    private sealed record PreferencesFile(
        int Version,
        Dictionary<
            string,
            ChatTranslationPreferences> Chats);
}
