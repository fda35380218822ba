/*
 * Hosts one WebView2 tab per chat account and connects each page to the translation service. On
 * load the window signs in, reopens saved accounts from their folders in number order, and starts
 * the update checks. Each account gets its own browser profile, the injected page script, and a
 * relay translator built from its settings and the session token. The page posts "chat" and
 * "translate" messages: a chat change is answered with a "config" message listing the translations
 * enabled for that chat, and a translate request is answered with a "result" carrying the same
 * request id. Two shared views edit account and per-chat settings, shown in one settings window at
 * a time.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TgTranslateDemo;

public partial class MainWindow : Window
{
    private const string AccountFileName = "account.json";
    private const string RemovedMarkerName = "removed.marker";
    /// <summary>
    /// Each account gets one subfolder here, named by its id.
    /// </summary>
    private static readonly string ProfilesRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalsaTec", "Profiles");
    /// <summary>
    /// Used when neither the account nor the app has saved settings.
    /// </summary>
    private static readonly TranslationApiSettings DefaultSettings = new("https://api-free.deepl.com", string.Empty, string.Empty);
    /// <summary>
    /// Page messages use camelCase keys, and web defaults map them onto TranslationRequest without
    /// regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions PageJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The embedded page script is read once, on first use, and the same text is injected into
    /// every account's page.
    /// </summary>
    private static readonly Lazy<string> PageScript = new(() =>
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("ChatTranslation.js")!;
        return new StreamReader(stream).ReadToEnd();
    });

    private readonly List<AccountTabContext> _accounts = [];
    private readonly TranslationApiSettingsStore _appSettingsStore = new();
    private readonly TranslationService _translation = new();
    /// <summary>
    /// The keys are both the XAML names of the built-in buttons and the action ids that a design's
    /// ClickAction may name. The language button cycles zh-CN, en, ar and back to zh-CN, and any
    /// other current language goes to zh-CN.
    /// </summary>
    private readonly Dictionary<string, RoutedEventHandler> _builtInActions;
    private readonly TranslationSettingsView _accountSettingsView = new();
    private readonly ChatTranslationSettingsView _chatSettingsView = new();
    private TranslationApiSettings? _appSettings;
    private LoginResult? _session;
    private UpdateInfo? _update;
    private TranslationSettingsWindow? _settingsWindow;
    private AccountTabContext? _settingsAccount;
    private (AccountTabContext Account, string ChatId)? _chatSettingsTarget;
    private string _statusSource = string.Empty;

    public MainWindow()
    {
        InitializeComponent();
        UiLocalization.ApplyWindow(this);
        UpdateService.ApplyCommandLineOverrides();
        // The built-in clicks are attached here, not in XAML, so a design can swap them.
        _builtInActions = new(StringComparer.Ordinal)
        {
            ["TelegramPlatformCard"] = (_, _) => AddAccount(ChatPlatform.Telegram),
            ["FacebookPlatformCard"] = (_, _) => AddAccount(ChatPlatform.Messenger),
            ["WhatsAppPlatformCard"] = (_, _) => AddAccount(ChatPlatform.WhatsApp),
            ["UiLanguageButton"] = (_, _) => UiLocalization.SetLanguage(
                UiLocalization.CurrentLanguage switch { "zh-CN" => "en", "en" => "ar", _ => "zh-CN" }),
            ["UpdateAvailableBtn"] = (_, _) => ShowUpdate(),
            ["MinimizeButton"] = (_, _) => WindowState = WindowState.Minimized,
            ["MaximizeButton"] = (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized,
            ["CloseButton"] = (_, _) => Close(),
            ["ConsoleToggleButton"] = (_, _) => ConsoleLog.Visibility = ConsoleLog.IsVisible ? Visibility.Collapsed : Visibility.Visible,
            ["ZoomOutButton"] = (_, _) => SetZoom(zoom => zoom - 0.1),
            ["ZoomInButton"] = (_, _) => SetZoom(zoom => zoom + 0.1),
            ["ZoomResetButton"] = (_, _) => SetZoom(_ => 1.0)
        };
        // Each key must name a Button declared in this window. The built-in handlers are attached
        // before the design is applied, so AttachDesignAction can detach one in Replace mode.
        foreach (var (name, action) in _builtInActions) ((Button)FindName(name)).Click += action;
        DesignLayoutEngine.Apply(this, App.Design.Elements, DesignLayoutScopes.MainWindow, AttachDesignAction);
        _accountSettingsView.SaveSettingsButton.Click += (_, _) => SaveAccountSettings();
        _accountSettingsView.TestApiButton.Click += (_, _) => TestAccountSettings();
        _chatSettingsView.SaveButton.Click += (_, _) => SaveChatSettings();
        UiLocalization.LanguageChanged += (_, _) => OnUiLanguageChanged();
        UpdateSessionText();
        UiLanguageButton.Content = UiLocalization.NativeName(UiLocalization.CurrentLanguage);
        if (App.DesignLoadWarning is not null) ShowStatus(App.DesignLoadWarning);
        // A design preview shows the layout only.
        if (!App.IsDesignPreview) Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Null when no tab is selected or no account is open.
    /// </summary>
    private AccountTabContext? SelectedAccount => _accounts.FirstOrDefault(account => account.Tab.IsSelected);

    private void AttachDesignAction(Button button, DesignElementOverride item)
    {
        // An action id that is not a built-in key is ignored, and the button keeps the handlers it
        // already has.
        if (!_builtInActions.TryGetValue(item.ClickAction, out var action)) return;
        // Replace removes the button's own built-in handler only if the engine allows replacement
        // for that name and the button has such a handler; otherwise both handlers run. For
        // example, ZoomInButton with ClickAction ZoomResetButton in Replace mode then only resets
        // the zoom to 1.0.
        if (item.ClickActionMode == "Replace" && DesignLayoutEngine.SupportsDefaultActionReplacement(button.Name)
            && _builtInActions.TryGetValue(button.Name, out var own))
            button.Click -= own;
        button.Click += action;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Sign-in comes first, so the session token and app settings exist before the restored
        // accounts build their relay translators.
        await SignInAsync();
        RestoreAccounts();
        // BeginInvoke queues the update handling on the window's dispatcher, whatever thread
        // raises the event.
        UpdateService.UpdateAvailable += (info, forced) => Dispatcher.BeginInvoke(() => OnUpdateAvailable(info, forced));
        UpdateService.StartPushClient();
        // The awaited check resumes on the UI thread, so its result is handled directly.
        if (await UpdateService.CheckForUpdateAsync() is { } update) OnUpdateAvailable(update, UpdateService.IsForced(update));
    }

    private async Task SignInAsync()
    {
        var saved = _appSettingsStore.Load() ?? DefaultSettings;
        LoginResult? session = null;
        // A saved token is verified against this machine's fingerprint. A blank token or a failed
        // check falls through to the login dialog.
        if (!string.IsNullOrWhiteSpace(saved.VpsAccessToken))
            session = await LoginWindow.VerifyTokenAsync(saved.VpsBaseUrl, saved.VpsAccessToken, LoginWindow.GetMachineFingerprint());
        if (session is null)
        {
            var login = new LoginWindow(saved.VpsBaseUrl) { Owner = this };
            if (login.ShowDialog() == true) session = login.Result;
        }
        _session = session;
        // Without a session the token is cleared in memory only, because the early return below
        // skips the save.
        _appSettings = saved with { VpsAccessToken = session?.Token ?? string.Empty };
        UpdateSessionText();
        if (session is null) return;
        try
        {
            _appSettingsStore.Save(_appSettings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // A save failure is only reported, and the session stays in use.
            ShowStatus("保存失败：" + ex.Message);
        }
    }

    private void UpdateSessionText() => SessionText.Text = _session is null
        ? UiLocalization.Get("Main_NotSignedIn")
        : UiLocalization.Format("Main_SignedIn", _session.Username, _session.QuotaUsed, _session.QuotaTotal);

    private void OnUiLanguageChanged()
    {
        UiLanguageButton.Content = UiLocalization.NativeName(UiLocalization.CurrentLanguage);
        UpdateSessionText();
        foreach (var account in _accounts) account.ConnectionStatus = UiLocalization.LocalizeStatus(account.ConnectionStatusSource);
        StatusText.Text = UiLocalization.LocalizeStatus(_statusSource);
        _chatSettingsView.RefreshUiText();
    }

    /// <summary>
    /// Statuses are given in Chinese and shown through UiLocalization; an account's status is also
    /// kept on the account and shows in the status line while its tab is selected.
    /// </summary>
    private void ShowStatus(string text, AccountTabContext? account = null)
    {
        var localized = UiLocalization.LocalizeStatus(text);
        if (account is not null)
        {
            account.ConnectionStatusSource = text;
            account.ConnectionStatus = localized;
        }
        // Every status goes to the console log with the time and an account prefix, even when it
        // does not reach the status line.
        ConsoleLog.Items.Add($"{DateTime.Now:HH:mm:ss} {(account is null ? string.Empty : account.DisplayName + ": ")}{localized}");
        // An unselected account's status is stored on the account only;
        // AccountTabs_SelectionChanged shows it when that tab is picked.
        if (account is not null && !account.Tab.IsSelected) return;
        // The raw text is kept so that OnUiLanguageChanged can localize it again.
        _statusSource = text;
        StatusText.Text = localized;
    }

    private void OnUpdateAvailable(UpdateInfo info, bool forced)
    {
        _update = info;
        UpdateAvailableBtn.Visibility = Visibility.Visible;
        if (forced) ShowUpdate();
    }

    private void ShowUpdate()
    {
        // At most one update window is open at a time.
        if (_update is null || OwnedWindows.OfType<UpdateWindow>().Any()) return;
        new UpdateWindow(_update, UpdateService.IsForced(_update)) { Owner = this }.ShowDialog();
    }

    private void SetZoom(Func<double, double> change)
    {
        if (SelectedAccount is not { } account) return;
        // WebView2 takes zoom factors from 0.25 to 5.
        account.ZoomFactor = Math.Clamp(change(account.ZoomFactor), 0.25, 5.0);
        account.WebView.ZoomFactor = account.ZoomFactor;
    }

    private void AddAccount(ChatPlatform platform)
    {
        if (App.IsDesignPreview) return;
        // The suggested label counts that platform's open accounts: with one Telegram account open
        // it is "Telegram 2".
        var dialog = new AccountLabelDialog($"{platform} {_accounts.Count(account => account.Platform == platform) + 1}") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var id = Guid.NewGuid().ToString("N");
            var folder = Path.Combine(ProfilesRoot, id);
            // Numbers continue from the highest open number, not from the count: with 1 and 3 open
            // the next is 4. DefaultIfEmpty makes the first account 1.
            var file = new AccountFile(platform, dialog.AccountLabelValue, _accounts.Select(account => account.Number).DefaultIfEmpty().Max() + 1);
            Directory.CreateDirectory(folder);
            // The account file is written before the tab opens, so RestoreAccounts finds it at the
            // next start.
            File.WriteAllText(Path.Combine(folder, AccountFileName), JsonSerializer.Serialize(file));
            OpenAccount(id, folder, file).Tab.IsSelected = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus("无法添加账号：" + ex.Message);
        }
    }

    private void RestoreAccounts()
    {
        if (!Directory.Exists(ProfilesRoot)) return;
        var found = new List<(string Folder, AccountFile File)>();
        foreach (var folder in Directory.GetDirectories(ProfilesRoot))
        {
            try
            {
                // A folder marked by CloseAccount is deleted during this start, not when its tab
                // was closed.
                if (File.Exists(Path.Combine(folder, RemovedMarkerName)))
                    Directory.Delete(folder, recursive: true);
                else if (JsonSerializer.Deserialize<AccountFile>(File.ReadAllText(Path.Combine(folder, AccountFileName))) is { } file)
                    found.Add((folder, file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // A folder still in use, or one without a readable account file, is left as it is.
            }
        }
        // Tabs reopen in account-number order, not in folder order.
        foreach (var (folder, file) in found.OrderBy(entry => entry.File.Number))
            OpenAccount(Path.GetFileName(folder), folder, file);
    }

    private AccountTabContext OpenAccount(string id, string folder, AccountFile file)
    {
        var webView = new WebView2();
        var closeButton = new Button { Content = "✕", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(6, 0, 0, 0) };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(new TextBlock { Text = $"{file.Number}. {file.Label}", VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(closeButton);
        var tab = new TabItem { Header = header, Content = webView };
        var account = new AccountTabContext(id, file.Label, file.Platform, file.Number, folder, webView, tab);
        // Settings fall back from the account's own store, to the app settings, to the built-in
        // defaults.
        account.TranslationSettings = account.TranslationSettingsStore.Load() ?? _appSettings ?? DefaultSettings;
        account.VpsTranslator = CreateVpsTranslator(account.TranslationSettings);
        closeButton.Click += (_, _) => CloseAccount(account);
        _accounts.Add(account);
        AccountTabs.Items.Add(tab);
        var railButton = new Button { Content = $"{file.Number}. {file.Label}", Tag = id, Margin = new Thickness(0, 2, 0, 2) };
        railButton.Click += (_, _) => tab.IsSelected = true;
        // The rail button is added only when ApplySingle returns true for this account's design
        // id.
        if (DesignLayoutEngine.ApplySingle(railButton, "MainWindow:PlatformRailButtons/rail:" + id, App.Design.Elements, DesignLayoutScopes.MainWindow))
            PlatformRailButtons.Children.Add(railButton);
        // Started without awaiting; InitializeWebViewAsync reports its own failures through the
        // status line.
        _ = InitializeWebViewAsync(account);
        return account;
    }

    /// <summary>
    /// The translator captures the settings it was built with. After a settings change, callers
    /// build a new one and dispose the old one.
    /// </summary>
    private VpsTranslationProvider CreateVpsTranslator(TranslationApiSettings settings)
        => new(settings with { VpsApiToken = VpsClientSecrets.AccessToken, VpsAccessToken = _session?.Token ?? string.Empty });

    private async Task InitializeWebViewAsync(AccountTabContext account)
    {
        account.Initializing = true;
        ShowStatus("由官方网页提供登录与聊天", account);
        try
        {
            // Each account's own data folder keeps its browser sign-in apart from the other
            // accounts.
            var environment = await CoreWebView2Environment.CreateAsync(null, account.ProfileDataFolder);
            await account.WebView.EnsureCoreWebView2Async(environment);
            // The tab may have been closed while the profile was loading, and in that case the
            // rest is skipped.
            if (account.Removed) return;
            var core = account.Core = account.WebView.CoreWebView2;
            account.WebView.ZoomFactor = account.ZoomFactor;
            core.NewWindowRequested += (_, e) =>
            {
                // Marking the request handled stops WebView2 from opening its own window; the link
                // goes to the system's default handler instead.
                e.Handled = true;
                try
                {
                    Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    ShowStatus("无法打开外部链接：" + ex.Message, account);
                }
            };
            core.NavigationStarting += (_, _) => account.NavigationGeneration++;
            core.WebMessageReceived += (_, e) => OnPageMessage(account, e.WebMessageAsJson);
            // Registered before Navigate, so the script runs in the first page as well as in every
            // later document.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(PageScript.Value);
            core.NavigationCompleted += (_, e) => ShowStatus(e.IsSuccess
                ? $"{account.DisplayName} Web 已加载"
                : $"{account.DisplayName} Web 加载失败，请检查网络后重试", account);
            account.Initialized = true;
            core.Navigate(account.Platform switch
            {
                ChatPlatform.Telegram => "https://web.telegram.org/",
                ChatPlatform.Messenger => "https://www.messenger.com/",
                _ => "https://web.whatsapp.com/"
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A missing WebView2 runtime, a locked profile or a disposed control all end here.
            ShowStatus("WebView2 初始化失败", account);
        }
        finally
        {
            // Cleared on every exit path, including the early return and failures.
            account.Initializing = false;
        }
    }

    private async void OnPageMessage(AccountTabContext account, string json)
    {
        TranslationRequest? message;
        try
        {
            message = JsonSerializer.Deserialize<TranslationRequest>(json, PageJson);
        }
        catch (JsonException)
        {
            // Messages that are not valid JSON are dropped without a status.
            return;
        }
        if (message?.Type == "chat")
        {
            // A blank chat id clears the open chat, and PostConfig then posts nothing.
            account.ActiveChatId = string.IsNullOrWhiteSpace(message.ChatId) ? null : message.ChatId;
            PostConfig(account);
        }
        else if (message?.Type == "translate")
        {
            var text = await _translation.TranslateAsync(account, message, status => ShowStatus(status, account));
            // The tab may have closed during the translation. Otherwise a result is posted under
            // the request id, even when the text is null.
            if (!account.Removed)
                account.Core?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "result", requestId = message.RequestId, text }));
        }
    }

    /// <summary>
    /// Tells the page which translations are on for its open chat, so it asks only for those.
    /// </summary>
    private void PostConfig(AccountTabContext account)
    {
        // Nothing is sent before the page's core exists or while no chat is open.
        if (account.Core is null || account.ActiveChatId is not { } chatId) return;
        // TranslationService.Effective merges the per-chat preferences over the account settings.
        var effective = TranslationService.Effective(account.TranslationSettings, account.ChatPreferences.Load(chatId));
        account.Core.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "config",
            chatId,
            history = effective.EnableHistoryTranslation,
            incoming = effective.EnableIncomingTranslation,
            outgoing = effective.EnableOutgoingTranslation,
            blockChinese = effective.BlockChineseOutgoing
        }));
    }

    private void CloseAccount(AccountTabContext account)
    {
        // Set first, so pending translations and an unfinished WebView2 setup see the tab as gone.
        account.Removed = true;
        _accounts.Remove(account);
        AccountTabs.Items.Remove(account.Tab);
        // The rail button is found by the account id held in its Tag.
        PlatformRailButtons.Children.Remove(PlatformRailButtons.Children.OfType<Button>().FirstOrDefault(button => Equals(button.Tag, account.AccountId)));
        try
        {
            // The marker makes RestoreAccounts delete this folder at the next start. Its content
            // is the UTC time in round-trip format.
            File.WriteAllText(Path.Combine(account.ProfileDataFolder, RemovedMarkerName), DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus("账号标签已关闭，但无法写入移除标记：" + ex.Message);
        }
        account.WebView.Dispose();
        account.VpsTranslator?.Dispose();
    }

    private void AccountTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors, so only the tab control's own change
        // is handled.
        if (e.OriginalSource != AccountTabs || SelectedAccount is not { } account) return;
        BlockChineseCheckBox.IsChecked = account.TranslationSettings.BlockChineseOutgoing;
        _statusSource = account.ConnectionStatusSource;
        StatusText.Text = account.ConnectionStatus;
    }

    private void BlockChineseCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAccount is not { } account) return;
        var block = BlockChineseCheckBox.IsChecked == true;
        // The checkbox writes the account's stored settings, and the status appears only after a
        // successful save.
        if (SaveAccountSettings(account, account.TranslationSettings with { BlockChineseOutgoing = block }))
            ShowStatus(block ? "已开启“禁止发送中文”，将阻止发送中文消息。" : "已关闭“禁止发送中文”，恢复按翻译设置发送。", account);
    }

    private void ShowSettingsWindow(UIElement content, string? titleKey)
    {
        // Each settings view is one shared instance; closing the previous window frees it.
        _settingsWindow?.Close();
        var window = new TranslationSettingsWindow(content, titleKey) { Owner = this, SizeToContent = SizeToContent.WidthAndHeight };
        // This guard stops a window that closes later from clearing the reference to a newer one.
        window.Closed += (_, _) => { if (_settingsWindow == window) _settingsWindow = null; };
        _settingsWindow = window;
        window.Show();
    }

    private void AccountSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAccount is not { } account) return;
        // The target account is kept, so Save and Test act on the account the window was opened
        // for, even after another tab is selected.
        _settingsAccount = account;
        _accountSettingsView.LoadSettings(account.TranslationSettings);
        ShowSettingsWindow(_accountSettingsView, null);
    }

    private void SaveAccountSettings()
    {
        if (_settingsAccount is not { } account) return;
        try
        {
            // ReadSettings reports invalid input as InvalidOperationException, and the window
            // closes only on a successful save.
            if (SaveAccountSettings(account, _accountSettingsView.ReadSettings(account.TranslationSettings))) _settingsWindow?.Close();
        }
        catch (InvalidOperationException ex)
        {
            ShowStatus("保存失败：" + ex.Message, account);
        }
    }

    /// <summary>
    /// Writes the account's store, then replaces its settings and relay translator.
    /// </summary>
    private bool SaveAccountSettings(AccountTabContext account, TranslationApiSettings settings)
    {
        try
        {
            // The store is written first. If that fails, the in-memory settings and the translator
            // stay as they were.
            account.TranslationSettingsStore.Save(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            ShowStatus("保存失败：" + ex.Message, account);
            return false;
        }
        account.TranslationSettings = settings;
        account.VpsTranslator?.Dispose();
        account.VpsTranslator = CreateVpsTranslator(settings);
        if (account.Tab.IsSelected) BlockChineseCheckBox.IsChecked = settings.BlockChineseOutgoing;
        // The page gets the new flags at once for its open chat.
        PostConfig(account);
        return true;
    }

    private async void TestAccountSettings()
    {
        if (_settingsAccount is not { } account) return;
        try
        {
            // Tests the unsaved values now in the view, with no chat preferences and a temporary
            // translator that is disposed after the call.
            var settings = _accountSettingsView.ReadSettings(account.TranslationSettings);
            using var vps = CreateVpsTranslator(settings);
            var translation = await _translation.TranslateTextAsync(settings, TranslationService.Effective(settings, null), vps,
                "Hello, nice to meet you.", _accountSettingsView.SourceLanguage.SelectedLanguage, _accountSettingsView.TargetLanguage.SelectedLanguage);
            ShowStatus($"{account.DisplayName}测试成功：{translation}", account);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowStatus("测试失败：" + ex.Message, account);
        }
    }

    private void ChatSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs an open chat, as last reported by the page.
        if (SelectedAccount is not { ActiveChatId: { } chatId } account) return;
        _chatSettingsTarget = (account, chatId);
        // The account-level effective settings are passed alongside the chat's own stored
        // preferences.
        _chatSettingsView.LoadSettings(account.ChatPreferences.Load(chatId), TranslationService.Effective(account.TranslationSettings, null));
        ShowSettingsWindow(_chatSettingsView, "Settings_ChatTitle");
    }

    private void SaveChatSettings()
    {
        if (_chatSettingsTarget is not { } target) return;
        var (account, chatId) = target;
        try
        {
            // The page is told of the new chat settings only after they are stored.
            account.ChatPreferences.Save(chatId, _chatSettingsView.ReadSettings());
            PostConfig(account);
            _settingsWindow?.Close();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowStatus("保存本聊天设置失败：" + ex.Message, account);
        }
    }

    /// <summary>
    /// Stored as account.json with the default serializer options, both when written in AddAccount
    /// and when read in RestoreAccounts.
    /// </summary>
    private sealed record AccountFile(ChatPlatform Platform, string Label, int Number);
}
