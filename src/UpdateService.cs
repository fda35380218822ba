/*
 * Keeps a desktop app up to date by learning of newer releases in two ways: polling version.json
 * over HTTP, or listening on a reconnecting WebSocket push channel. Both paths apply the same
 * filters before handing back or raising an UpdateInfo: the version must be newer than the running
 * assembly, the url must be on the allowed host and scheme, and the SHA-256 must be well formed. A
 * caller then downloads the installer, checks its hash and writes a batch script that installs
 * silently once this process exits. Endpoint overrides take effect only for checks and connections
 * made after ApplyCommandLineOverrides runs, since both paths read BaseUrl and PushUrl when they
 * act.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TgTranslateDemo
{
    /// <summary>
    /// 桌面端自动更新服务 —— 两种通道并存：
    /// 1) 长连接：后端通过 /zalvetix-update-push/ WebSocket 主动推送更新，连接失败/断开后自动重连；
    /// 2) 主动检查：通过 HTTP 拉取 version.json。
    /// 下载的安装包可校验 SHA-256，再生成脚本静默安装并重启。
    /// </summary>
    public static class UpdateService
    {
        public static readonly string DefaultBaseUrl = "https://updates.example/zalvetix-update/";
        public static string BaseUrl { get; private set; } = DefaultBaseUrl;
        public static readonly string DefaultPushUrl = "wss://updates.example/zalvetix-update-push/";
        public static string PushUrl { get; private set; } = DefaultPushUrl;
        /// <summary>
        /// Set by the first StartPushClient call; later calls that see it true return without
        /// starting a second loop.
        /// </summary>
        private static volatile bool _pushStarted;

        /// <summary>
        /// The bool argument is IsForced for the announced release, so subscribers can tell a
        /// mandatory update from an optional one.
        /// </summary>
        public static event Action<UpdateInfo, bool>? UpdateAvailable;

        public static Version CurrentVersion =>
            Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

        /// <summary>
        /// Reads "--update-base value" and "--update-push value" pairs from the process arguments;
        /// if a flag appears twice, the later pair wins.
        /// </summary>
        public static void ApplyCommandLineOverrides()
        {
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[index + 1] always exists; a flag given as the
            // last argument is ignored.
            for (var index = 0; index < args.Length - 1; index++)
            {
                if (string.Equals(args[index], "--update-base", StringComparison.OrdinalIgnoreCase))
                    BaseUrl = (args[index + 1] ?? DefaultBaseUrl).TrimEnd('/') + "/";
                else if (string.Equals(args[index], "--update-push", StringComparison.OrdinalIgnoreCase))
                    PushUrl = args[index + 1] ?? DefaultPushUrl;
            }
            // Both endpoints are validated even when only one was overridden, and a rejected value
            // throws rather than being silently replaced.
            if (!IsAllowedUpdateUrl(BaseUrl, false) || !IsAllowedUpdateUrl(PushUrl, true))
                throw new InvalidOperationException("更新地址不受支持。");
        }

        public static Version? ParseVersion(string v) => Version.TryParse(v, out var ver) ? ver : null;

        /// <summary>更新 URL 只能来自发布方 HTTPS（或本机调试用的 HTTP）；禁止变成任意下载器。</summary>
        private static bool IsAllowedUpdateUrl(string? value, bool webSocket)
        {
            // An address is rejected if it is not absolute or carries user info or a fragment.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Fragment)) return false;
            // The publisher host needs the encrypted scheme and loopback hosts need the plain one,
            // so https on localhost or http on the publisher host is refused.
            if (uri.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase))
                return uri.Scheme == (webSocket ? "wss" : "https");
            if (uri.Host is "127.0.0.1" or "localhost")
                return uri.Scheme == (webSocket ? "ws" : "http");
            return false;
        }

        /// <summary>
        /// Accepts exactly 64 hex digits after trimming, in either case; null, blank or any other
        /// length fails.
        /// </summary>
        private static bool IsValidSha256(string? value)
            => !string.IsNullOrWhiteSpace(value) && value.Trim().Length == 64
               && value.Trim().All(character => Uri.IsHexDigit(character));

        /// <summary>通过 HTTP 拉取 version.json；有新版返回更新信息，否则 null。</summary>
        public static async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
        {
            // Every failure, including network errors, timeouts, bad JSON and cancellation,
            // collapses to null, so callers cannot tell "no update" from "check failed".
            try
            {
                if (!IsAllowedUpdateUrl(BaseUrl, false)) return null;
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(20);
                using var resp = await client.GetAsync(BaseUrl + "version.json", ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var info = JsonSerializer.Deserialize<UpdateInfo>(json);
                if (info == null || string.IsNullOrEmpty(info.version)) return null;

                var latest = ParseVersion(info.version);
                if (latest == null || latest <= CurrentVersion) return null;
                // The url and hash are checked here so DownloadAsync and VerifySha256 receive only
                // values that pass the same rules.
                if (!IsAllowedUpdateUrl(info.url, false) || !IsValidSha256(info.sha256)) return null;
                return info;
            }
            catch { return null; }
        }

        /// <summary>是否必须强制更新（当前版本低于 minVersion）。</summary>
        public static bool IsForced(UpdateInfo info)
        {
            // A missing or unparsable minVersion means the update is optional.
            if (string.IsNullOrEmpty(info.minVersion)) return false;
            var min = ParseVersion(info.minVersion);
            return min != null && CurrentVersion < min;
        }

        /// <summary>下载安装包到本地缓存目录，返回安装包路径（失败返回 null）。</summary>
        public static async Task<string?> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct = default)
        {
            // The same url and hash checks are repeated because this method is public and may
            // receive info that came from elsewhere.
            if (!IsAllowedUpdateUrl(info.url, false) || !IsValidSha256(info.sha256)) return null;
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaTec", "Updates");
            Directory.CreateDirectory(dir);

            string fileName;
            // The file name comes from the url path, so "/files/setup-2.0.exe" gives
            // "setup-2.0.exe" and any query string is dropped.
            try { fileName = Path.GetFileName(new Uri(info.url).AbsolutePath); }
            catch { fileName = string.Empty; }
            // Names without an .exe ending or with characters beyond letters, digits, '.', '-' and
            // '_' are replaced by a name built from the version.
            if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || fileName.Any(ch => !(char.IsLetterOrDigit(ch) || ch is '.' or '-' or '_')))
                fileName = "ZalsaTec-Setup-" + info.version + ".exe";
            var dest = Path.Combine(dir, fileName);

            try
            {
                using var client = new HttpClient();
                // The long timeout allows for large installers on slow links, unlike the 20-second
                // version check.
                client.Timeout = TimeSpan.FromMinutes(30);
                // ResponseHeadersRead lets the body be streamed in chunks instead of buffered
                // whole, which is what makes progress reporting possible.
                using var resp = await client.GetAsync(info.url, HttpCompletionOption.ResponseHeadersRead, ct)
                                             .ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength ?? -1L;
                await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // FileMode.Create overwrites an earlier download of the same name.
                await using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long read = 0;
                    int n;
                    while ((n = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                        read += n;
                        // Progress is a fraction from 0 to 1 and is reported only when the server
                        // sent a positive Content-Length.
                        if (total > 0) progress?.Report((double)read / total);
                    }
                }
                // No hash check happens here; VerifySha256 is the separate step that compares the
                // file with info.sha256.
                return dest;
            }
            catch { TryDelete(dest); return null; }
        }

        public static bool VerifySha256(string file, string expected)
        {
            if (!IsValidSha256(expected)) return false;
            try
            {
                using var sha = SHA256.Create();
                using var stream = File.OpenRead(file);
                // The digest is lowercased and the expected value trimmed, and the comparison
                // ignores case, so any mix of cases matches.
                var hash = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
                return string.Equals(hash, expected.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static void TryDelete(string? path)
        {
            // Errors such as a locked file are swallowed, so cleanup never throws.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// 生成覆盖升级脚本：等待当前进程退出 → 以静默模式运行新 Inno 安装包覆盖 →
        /// 重新启动新版本。脚本写到临时目录，返回其路径。
        /// </summary>
        public static string CreateInstallerScript(string installerPath, string appDir, string targetVersion)
        {
            // Requiring a parsable version keeps the substituted text to digits and dots, and the
            // script later compares it as a string with the registry DisplayVersion.
            if (!Version.TryParse(targetVersion, out _))
                throw new ArgumentException("目标版本无效。", nameof(targetVersion));
            // A fresh GUID in the name keeps concurrent or leftover scripts from colliding.
            var scriptPath = Path.Combine(Path.GetTempPath(),
                "zalvetix-update-" + Guid.NewGuid().ToString("N") + ".cmd");
            var appExe = Path.Combine(appDir, "ZalsaTec.exe");
            const string uninstallKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{3E4A77E4-83A8-4F88-91A7-8C44E45D54F2}_is1";
            // The script polls this process ID up to 60 times about a second apart, then runs the
            // installer at most twice. Exit code 1223 skips the retry. The installed version must
            // equal the target exactly before the app is relaunched from InstallLocation or
            // appDir. On success it deletes the installer and itself; on failure it keeps the
            // installer, shows a message box, opens the log and deletes itself.
            var script =
@"@echo off
chcp 65001 >nul
setlocal EnableExtensions EnableDelayedExpansion
set ""APP_PID=__APP_PID__""
set ""WAIT_COUNT=0""
set ""LOGFILE=%LOCALAPPDATA%\ZalsaTec\Updates\update-__TARGET_VERSION__-__LOG_ID__.log""

:wait_for_exit
tasklist /FI ""PID eq %APP_PID%"" /NH | findstr /I /C:""ZalsaTec.exe"" >nul || goto install
set /a WAIT_COUNT+=1
if !WAIT_COUNT! GEQ 60 goto wait_failed
ping 127.0.0.1 -n 2 >nul
goto wait_for_exit

:install
set ""ATTEMPT=0""
:install_attempt
set /a ATTEMPT+=1
""__INSTALLER__"" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /LOG=""%LOGFILE%""
set ""INSTALL_EXIT=!ERRORLEVEL!""
if ""!INSTALL_EXIT!""==""0"" goto verify
if ""!INSTALL_EXIT!""==""1223"" goto install_failed
if !ATTEMPT! LSS 2 (
    ping 127.0.0.1 -n 3 >nul
    goto install_attempt
)
goto install_failed

:verify
set ""INSTDIR=""
set ""INSTALLED_VERSION=""
for /f ""tokens=2*"" %%a in ('reg query ""__UNINSTALL_KEY__"" /v InstallLocation 2^>nul ^| findstr /i InstallLocation') do set ""INSTDIR=%%b""
for /f ""tokens=2*"" %%a in ('reg query ""__UNINSTALL_KEY__"" /v DisplayVersion 2^>nul ^| findstr /i DisplayVersion') do set ""INSTALLED_VERSION=%%b""
if not ""!INSTALLED_VERSION!""==""__TARGET_VERSION__"" goto verify_failed
if defined INSTDIR if exist ""!INSTDIR!\ZalsaTec.exe"" (
    start """" ""!INSTDIR!\ZalsaTec.exe""
    goto succeeded
)
if exist ""__APP_EXE__"" (
    start """" ""__APP_EXE__""
    goto succeeded
)
goto verify_failed

:succeeded
del /q ""__INSTALLER__""
del /q ""%~f0""
exit /b 0

:wait_failed
set ""FAILURE_REASON=客户端未完全退出，更新已取消。""
goto failed
:install_failed
set ""FAILURE_REASON=安装程序返回错误代码 !INSTALL_EXIT!。""
goto failed
:verify_failed
set ""FAILURE_REASON=安装完成后的版本校验失败。""
goto failed

:failed
echo !FAILURE_REASON!
echo 安装包保留在：__INSTALLER__
echo 日志位置：%LOGFILE%
powershell.exe -NoProfile -Command ""Add-Type -AssemblyName PresentationFramework; [System.Windows.MessageBox]::Show('更新未完成，请查看日志并重试。','ZalsaTec 更新') | Out-Null""
if exist ""%LOGFILE%"" start """" notepad.exe ""%LOGFILE%""
del /q ""%~f0""
exit /b 1";
            // Placeholders are plain text replacements, so the installer and app paths land inside
            // the quoted positions the template gives them; the log id is a second GUID, separate
            // from the script name.
            var content = script
                .Replace("__APP_PID__", Process.GetCurrentProcess().Id.ToString())
                .Replace("__INSTALLER__", installerPath)
                .Replace("__APP_EXE__", appExe)
                .Replace("__UNINSTALL_KEY__", uninstallKey)
                .Replace("__TARGET_VERSION__", targetVersion)
                .Replace("__LOG_ID__", Guid.NewGuid().ToString("N"));
            // Line feeds become CRLF for cmd, and UTF-8 is written without a byte-order mark so
            // cmd does not read it as part of the first command; chcp 65001 in the script decodes
            // the Chinese text.
            File.WriteAllText(scriptPath, content.Replace("\n", "\r\n"), new UTF8Encoding(false));
            return scriptPath;
        }

        #region WebSocket 推送通道

        /// <summary>启动后台推送客户端（仅启动一次）：长连接收到新版本立即派发 UpdateAvailable。
        /// 每次连接建立后立刻发一条 sync 携带本机版本。</summary>
        public static void StartPushClient()
        {
            if (_pushStarted) return;
            _pushStarted = true;
            // The loop runs on the thread pool and is never awaited or stopped.
            _ = Task.Run(ReceivePushLoopAsync);
        }

        private static async Task ReceivePushLoopAsync()
        {
            // Reconnect waits grow by five seconds per failure, 5, 10 and so on up to 60, and drop
            // back to 5 after any successful connect.
            var reconnectDelay = TimeSpan.FromSeconds(5);
            while (true)
            {
                try
                {
                    using var socket = new ClientWebSocket();
                    // PushUrl is read on each attempt, so a later override is picked up on the
                    // next reconnect.
                    await socket.ConnectAsync(new Uri(PushUrl), CancellationToken.None).ConfigureAwait(false);
                    reconnectDelay = TimeSpan.FromSeconds(5);

                    // 连接建立后立刻汇报本机版本（同时扮演「客户端 hello」的角色）
                    await SendJsonAsync(socket, new { type = "sync", version = CurrentVersion.ToString() })
                        .ConfigureAwait(false);

                    var buffer = new byte[16 * 1024];
                    while (socket.State == WebSocketState.Open)
                    {
                        // One message may span several frames; they are gathered here until
                        // EndOfMessage before being decoded as UTF-8 text.
                        using var ms = new MemoryStream();
                        WebSocketReceiveResult result;
                        var arrSeg = new ArraySegment<byte>(buffer);
                        do
                        {
                            result = await socket.ReceiveAsync(arrSeg, CancellationToken.None).ConfigureAwait(false);
                            ms.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);

                        // A close frame ends the read loop, and the outer loop then waits and
                        // reconnects.
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        HandleMessage(Encoding.UTF8.GetString(ms.ToArray()));
                    }
                }
                catch { /* 连接失败/断开 → 下面自动重连 */ }

                // The delay is reached both after a clean close and after any exception.
                try { await Task.Delay(reconnectDelay).ConfigureAwait(false); } catch { }
                if (reconnectDelay < TimeSpan.FromSeconds(60)) reconnectDelay += TimeSpan.FromSeconds(5);
            }
        }

        /// <summary>
        /// Handlers of UpdateAvailable run on the receive loop's pool thread, and any exception
        /// they throw is swallowed by the catch below.
        /// </summary>
        private static void HandleMessage(string text)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                var type = doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
                // 同时接受 sync 与 update-available 两种消息
                if (type != "sync" && type != "update-available") return;
                // The release data must sit in an "info" object; a message with the right type but
                // no such object is dropped.
                if (!doc.RootElement.TryGetProperty("info", out var payload)
                    || payload.ValueKind != JsonValueKind.Object) return;
                var info = JsonSerializer.Deserialize<UpdateInfo>(payload.GetRawText());
                if (info == null || string.IsNullOrEmpty(info.version)) return;

                // 忽略非新版本，避免同一版本反复打开安装对话框。
                var latest = ParseVersion(info.version);
                if (latest == null || latest <= CurrentVersion) return;
                if (!IsAllowedUpdateUrl(info.url, false) || !IsValidSha256(info.sha256)) return;
                UpdateAvailable?.Invoke(info, IsForced(info));
            }
            catch { /* 格式异常的消息直接忽略 */ }
        }

        /// <summary>
        /// The payload is serialised and sent as one complete text frame.
        /// </summary>
        private static async Task SendJsonAsync(ClientWebSocket socket, object payload)
        {
            var json = JsonSerializer.Serialize(payload);
            var bytes = Encoding.UTF8.GetBytes(json);
            await socket.SendAsync(new ArraySegment<byte>(bytes),
                                   WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }

        #endregion
    }
}
