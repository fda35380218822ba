namespace TgTranslateDemo.Tests;

public class StoreTests
{
    [Fact]
    public void CachedTranslationIsFoundByANewStoreAndOnlyForTheSameRequest()
    {
        using var folder = new TempFolder();
        new TranslationCacheStore(folder.Path, ChatPlatform.Telegram, "a1")
            .Set(ChatPlatform.Telegram, "a1", "history", "chat", "m1", "hello", "auto-detected", "Chinese", "deepl", "你好");

        // A new store over the same folder must find the entry, so it has to come from disk rather
        // than from the first store's memory.
        var store = new TranslationCacheStore(folder.Path, ChatPlatform.Telegram, "a1");
        Assert.True(store.TryGet(ChatPlatform.Telegram, "a1", "history", "chat", "m1", "hello", "auto-detected", "Chinese", "deepl", out var translation));
        Assert.Equal("你好", translation);
        // Changing only the target language, or only the platform, must miss, so both are part of
        // the cache key.
        Assert.False(store.TryGet(ChatPlatform.Telegram, "a1", "history", "chat", "m1", "hello", "auto-detected", "Japanese", "deepl", out _));
        Assert.False(store.TryGet(ChatPlatform.WhatsApp, "a1", "history", "chat", "m1", "hello", "auto-detected", "Chinese", "deepl", out _));
    }

    [Fact]
    public void ChatOverrideComesBackAndGlobalRemovesIt()
    {
        using var folder = new TempFolder();
        var store = new ChatTranslationPreferencesStore(folder.Path, ChatPlatform.Messenger, "a1");
        var preferences = new ChatTranslationPreferences(false, EnableHistoryTranslation: true, IncomingTargetLanguage: "Japanese");

        store.Save("chat", preferences);
        Assert.Equal(preferences, new ChatTranslationPreferencesStore(folder.Path, ChatPlatform.Messenger, "a1").Load("chat"));
        // Another account id over the same folder sees nothing, so overrides are kept apart per
        // account.
        Assert.Null(new ChatTranslationPreferencesStore(folder.Path, ChatPlatform.Messenger, "a2").Load("chat"));

        // With the file held under FileShare.None, the save must throw and leave the override
        // already saved for "chat" readable.
        using (File.Open(Path.Combine(folder.Path, "chat-translation-preferences.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => store.Save("other", preferences));
        Assert.Equal(preferences, store.Load("chat"));

        // Saving default preferences counts as having no override, so it is removed.
        store.Save("chat", new ChatTranslationPreferences());
        Assert.Null(store.Load("chat"));
    }

    [Fact]
    public void UnreadablePreferencesFileReadsAsNone()
    {
        using var folder = new TempFolder();
        // Malformed JSON reads as no override instead of throwing.
        File.WriteAllText(Path.Combine(folder.Path, "chat-translation-preferences.json"), "{ not json");
        Assert.Null(new ChatTranslationPreferencesStore(folder.Path, ChatPlatform.Telegram, "a1").Load("chat"));
    }
}
