/*
 * Shows an available update and, on request, downloads it, checks its SHA-256 hash, starts an
 * installer script and shuts the application down. In forced mode the Later button is hidden and
 * closing is refused until _finished is set just before the script launches. A failed download, a
 * hash mismatch or any exception shows a status message and re-enables the buttons through
 * ResetButtons.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace TgTranslateDemo;

public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _info;
    private readonly bool _forced;
    /// <summary>
    /// Set only once the installer script is about to start, so OnClosing lets a forced window
    /// close during the shutdown that follows.
    /// </summary>
    private bool _finished;

    public UpdateWindow(UpdateInfo info, bool forced)
    {
        InitializeComponent();
        UiLocalization.ApplyWindow(this);
        _info = info;
        _forced = forced;
        VersionText.Text = UiLocalization.Format("Update_CurrentAndNew", UpdateService.CurrentVersion, info.version ?? string.Empty);
        NotesText.Text = string.IsNullOrWhiteSpace(info.notes) ? UiLocalization.Get("Update_DefaultNotes") : info.notes;
        if (_forced)
        {
            LaterBtn.Visibility = Visibility.Collapsed;
            VersionText.Text += UiLocalization.Get("Update_ForcedFull");
        }
        DesignLayoutEngine.Apply(this, App.Design.Elements, nameof(UpdateWindow));
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_forced && !_finished)
        {
            // Cancelling keeps a forced update window open, and the message tells the user why.
            e.Cancel = true;
            MessageBox.Show(this, UiLocalization.Get("Update_ForcedWarning"), UiLocalization.Get("Update_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        base.OnClosing(e);
    }

    private void LaterBtn_Click(object sender, RoutedEventArgs e) => Close();

    private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
    {
        UpdateBtn.IsEnabled = false;
        LaterBtn.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        StatusText.Text = UiLocalization.Get("Update_Downloading");
        try
        {
            using var cts = new System.Threading.CancellationTokenSource();
            // Scales each reported value by 100, so a reported 0.42 shows as 42 on the bar.
            var prog = new Progress<double>(p => Progress.Value = p * 100);
            string? installer = await UpdateService.DownloadAsync(_info, prog, cts.Token);
            if (installer == null)
            {
                StatusText.Text = UiLocalization.Get("Update_DownloadFailed");
                ResetButtons();
                return;
            }
            if (!UpdateService.VerifySha256(installer, _info.sha256))
            {
                StatusText.Text = UiLocalization.Get("Update_HashFailed");
                // The file that failed the hash check is removed before the user can retry.
                UpdateService.TryDelete(installer);
                ResetButtons();
                return;
            }
            Progress.Value = 100;
            StatusText.Text = UiLocalization.Get("Update_Installing");
            // The install directory is the running executable's folder, falling back to the
            // application base directory when the main module or its folder is unavailable.
            string appDir = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? AppDomain.CurrentDomain.BaseDirectory)
                            ?? AppDomain.CurrentDomain.BaseDirectory;
            string script = UpdateService.CreateInstallerScript(installer, appDir, _info.version);
            _finished = true;
            Process.Start(new ProcessStartInfo(script) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            StatusText.Text = UiLocalization.Format("Update_Error", ex.Message);
            ResetButtons();
        }
    }

    private void ResetButtons()
    {
        UpdateBtn.IsEnabled = true;
        // Later stays disabled in forced mode, so another update attempt is the only way forward.
        LaterBtn.IsEnabled = !_forced;
        Progress.Visibility = Visibility.Collapsed;
    }
}
