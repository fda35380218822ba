/*
 * Drives sign-in against the relay's account service. The user either logs in with a username and
 * password, registers through RegisterWindow, or skips. The chosen outcome is left in Result and
 * reported through DialogResult. Static helpers post JSON to the service's login and auth
 * endpoints and read the returned account into a LoginResult. Every request carries a fingerprint
 * derived from the machine and user names.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TgTranslateDemo;

public partial class LoginWindow : Window
{
    private readonly string _baseUrl;

    public LoginResult? Result { get; private set; }

    public LoginWindow(string baseUrl)
    {
        InitializeComponent();
        // Trailing slashes are dropped so appending "/login" gives one separator.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "";
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            StatusText.Text = "请输入用户名和密码。";
            return;
        }

        // Buttons stay disabled while the request is pending so no second login or dialog can
        // start.
        LoginButton.IsEnabled = false;
        RegisterButton.IsEnabled = false;
        SkipButton.IsEnabled = false;

        try
        {
            Result = await TryLoginAsync(username, password);
            if (Result == null)
            {
                StatusText.Text = "登录失败，请检查用户名和密码。";
                return;
            }
            // Setting DialogResult ends ShowDialog with true, and Result is already set for the
            // caller.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"登录异常：{ex.Message}";
        }
        finally
        {
            // Also runs after a successful Close; only matters when the window stays open.
            LoginButton.IsEnabled = true;
            RegisterButton.IsEnabled = true;
            SkipButton.IsEnabled = true;
        }
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        // A registration signs in at once; its result is this window's login.
        var register = new RegisterWindow(_baseUrl) { Owner = this };
        if (register.ShowDialog() != true) return;
        Result = register.Result;
        DialogResult = true;
        Close();
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        // Skipping reports false with no result.
        Result = null;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Posts username, password and fingerprint. A non-success status, a missing or empty token, a
    /// missing account field or a parse error all yield null, because the catch swallows every
    /// exception.
    /// </summary>
    public static async Task<LoginResult?> TryLoginAsync(string baseUrl, string username, string password, string fingerprint)
    {
        // Each call creates and disposes its own client.
        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(20);
        try
        {
            var response = await client.PostAsJsonAsync(baseUrl + "/login", new { username, password, fingerprint });
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            string? token;
            if (!root.TryGetProperty("token", out var tokenEl) || (token = tokenEl.GetString()) is not { Length: > 0 })
                return null;

            var account = root.GetProperty("account");
            return new LoginResult(
                Token: token,
                Username: account.GetProperty("username").GetString() ?? username,
                Type: account.GetProperty("type").GetString() ?? "master",
                QuotaTotal: account.GetProperty("total_chars").GetInt32(),
                QuotaUsed: account.GetProperty("used_chars").GetInt32()
            );
        }
        catch { return null; }
    }

    private async Task<LoginResult?> TryLoginAsync(string username, string password)
    {
        var fingerprint = GetMachineFingerprint();
        return await TryLoginAsync(_baseUrl, username, password, fingerprint);
    }

    public static async Task<LoginResult?> VerifyTokenAsync(string baseUrl, string token, string fingerprint)
    {
        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(15);
        try
        {
            // The token goes under "new_token", and the returned result reuses the token passed in
            // rather than one read from the reply.
            var response = await client.PostAsJsonAsync(baseUrl.TrimEnd('/') + "/auth", new { new_token = token, fingerprint });
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var account = doc.RootElement.GetProperty("account");
            return new LoginResult(
                Token: token,
                Username: account.GetProperty("username").GetString() ?? string.Empty,
                Type: account.GetProperty("type").GetString() ?? "master",
                QuotaTotal: account.GetProperty("total_chars").GetInt32(),
                QuotaUsed: account.GetProperty("used_chars").GetInt32()
            );
        }
        catch
        {
            return null;
        }
    }

    public static string GetMachineFingerprint()
    {
        // Same machine, user and domain always hash to the same 64-character lowercase hex string.
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.UserDomainName}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

/// <summary>
/// A signed-in session of the relay's account service and its character quota.
/// </summary>
public sealed record LoginResult(string Token, string Username, string Type, int QuotaTotal, int QuotaUsed);
