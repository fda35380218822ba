/*
 * Runs a registration dialog that checks the entered username and password locally and posts them
 * to the server's register endpoint. On success it signs in through LoginWindow.TryLoginAsync with
 * the machine fingerprint, and it closes with a true DialogResult only when that login succeeds.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace TgTranslateDemo
{
    public partial class RegisterWindow : Window
    {
        private readonly string _baseUrl;

        /// <summary>注册并自动登录成功后返回的登录结果。</summary>
        public LoginResult? Result { get; private set; }

        public RegisterWindow(string baseUrl)
        {
            InitializeComponent();
            // Trimming the trailing slash keeps "/register" from turning into "//register" when
            // the base ends in '/'.
            _baseUrl = baseUrl.TrimEnd('/');
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "";

            // Only the username is trimmed; spaces inside a password are kept, though a password
            // of only spaces fails the check below.
            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Password;
            string confirm = ConfirmPasswordBox.Password;

            if (string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrWhiteSpace(password))
            {
                StatusText.Text = "请输入用户名和密码。";
                return;
            }
            if (password != confirm)
            {
                StatusText.Text = "两次输入的密码不一致。";
                return;
            }

            // Disabled so a second click cannot start a parallel request; the finally block
            // re-enables it on every exit, including early returns and exceptions.
            RegisterButton.IsEnabled = false;
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var response = await client.PostAsJsonAsync(
                    _baseUrl + "/register",
                    new { username, password });

                var json = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // An error body is read as JSON for its "message" property; a body that is not
                    // JSON makes Parse throw, and the catch shows that exception's message.
                    using var doc = JsonDocument.Parse(json);
                    var message = doc.RootElement.TryGetProperty("message", out var msg)
                        ? msg.GetString() : "注册失败";
                    StatusText.Text = message;
                    return;
                }

                // 注册成功 -> 直接调用登录接口。
                Result = await LoginWindow.TryLoginAsync(
                    _baseUrl, username, password, LoginWindow.GetMachineFingerprint());

                // The account now exists on the server, so the window stays open with Result null
                // and DialogResult unset.
                if (Result is null)
                {
                    StatusText.Text = "注册成功，但自动登录失败，请返回手动登录。";
                    return;
                }

                // Result is set before this line, so a true DialogResult always comes with a
                // non-null Result.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                StatusText.Text = "注册异常：" + ex.Message;
            }
            finally
            {
                RegisterButton.IsEnabled = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Result stays null on cancel.
            DialogResult = false;
            Close();
        }
    }
}
