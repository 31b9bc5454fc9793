/*
 * Shows an available update and drives its download and install through the static UpdateManager.
 * The constructor fills in the version fields and the optional date, notes and manual link, then
 * subscribes to the manager's progress, completion and failure events. It sets the single action
 * button from the manager's current state, so a window opened mid-download shows the progress.
 * Later clicks move that button from download to progress to install, the event handlers change
 * its label as the download advances, and OnClosed detaches those handlers.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Comfort.Core.Localization;
using Comfort.Core.Settings;
using Comfort.Core.Update;

namespace Comfort.Windows;

/// <summary>
/// Плашка обновления. Заголовок/скачивание/установка/закрытие берутся через
/// T(ключ, fallback) — язык подтягивается из LocalizationManager.
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>
    /// Used by both the manual link and StartDownloadInBackground.
    /// </summary>
    private readonly UpdateInfo _info;

    public UpdateWindow(UpdateInfo info)
    {
        InitializeComponent();
        _info = info;

        // Окно не должно вылезать за рабочую область: высота ограничивается
        // долей рабочей области, прокручиваемое содержимое — с запасом на кнопки.
        var workArea    = SystemParameters.WorkArea;
        // Example: a 1040 px work area gives 884 and a scroll height of 704; a 400 px area gives
        // 340, raised to 360, with a scroll height of 180.
        MaxHeight       = Math.Max(360, workArea.Height * 0.85);
        ContentScroll.MaxHeight = MaxHeight - 180; // учитываем хром Window + кнопки

        // Инфа о версии
        var current = Assembly.GetEntryAssembly()?.GetName().Version;
        // Shows a dash when the entry assembly or its version is unavailable.
        CurrentVersionText.Text = current?.ToString(4) ?? "—";
        NewVersionText.Text = info.Version;
        // When the date is blank, the date line keeps its XAML default.
        if (!string.IsNullOrWhiteSpace(info.Date))
            ReleaseDateText.Text = string.Format(
                LocalizationManager.Instance.T("update.releaseDate", "Дата выпуска: {0}"), info.Date);

        if (!string.IsNullOrWhiteSpace(info.Notes))
        {
            NotesText.Text = info.Notes;
            NotesPanel.Visibility = Visibility.Visible;
        }

        // Внешняя ссылка — для ручного скачивания, если пользователь
        // предпочитает сам скачивать установщик.
        if (!string.IsNullOrWhiteSpace(info.Url))
        {
            ManualDownloadLink.Text = info.Url;
            ManualDownloadLink.ToolTip = info.Url;
            ManualDownloadPanel.Visibility = Visibility.Visible;
        }

        // Подписки на UpdateManager
        UpdateManager.ProgressChanged    += OnProgressChanged;
        UpdateManager.DownloadCompleted  += OnDownloadCompleted;
        UpdateManager.DownloadFailed     += OnDownloadFailed;

        // Reads the manager's state, so a window opened during or after a download shows the
        // progress or the install label instead of the download label.
        RefreshActionButton();
        if (UpdateManager.IsDownloading)
            ShowProgress(UpdateManager.DownloadProgress);

        // Only shows the hint; nothing here starts a download.
        if (SettingsStore.Current.AutoUpdate)
            AutoUpdateHint.Visibility = Visibility.Visible;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // A static event keeps a reference to each handler's window, so without these lines a
        // closed window would stay alive and keep getting updates.
        UpdateManager.ProgressChanged    -= OnProgressChanged;
        UpdateManager.DownloadCompleted  -= OnDownloadCompleted;
        UpdateManager.DownloadFailed     -= OnDownloadFailed;
    }

    private static string T(string key, string fallback = "")
        => LocalizationManager.Instance.T(key, fallback);

    // ---------- UpdateManager events ----------

    private void OnProgressChanged(double pct)
    {
        ProgressBar.Value = pct;
        // Keeps a late progress report from replacing the install label; F0 rounds, so 42.7 shows
        // as "43%".
        if (!UpdateManager.IsReadyToInstall)
            ActionBtn.Content = string.Format(T("update.downloading", "Скачиваю... {0:F0}%"), pct);
    }

    private void OnDownloadCompleted()
    {
        ProgressBar.Visibility = Visibility.Collapsed;
        ActionBtn.Content = T("update.install", "Установить обновление");
        // Re-enables the button that ActionBtn_Click disabled when the download started.
        ActionBtn.IsEnabled = true;
    }

    private void OnDownloadFailed(string error)
    {
        ProgressBar.Visibility = Visibility.Collapsed;
        ActionBtn.Content = T("update.retry", "Попробовать снова");
        // The retry label leads back to ActionBtn_Click, which checks the manager's state again.
        ActionBtn.IsEnabled = true;
        MessageBox.Show(string.Format(T("update.downloadError", "Ошибка скачивания:\n{0}"), error),
                        T("update.title", "Обновление"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ---------- UI handlers ----------

    private void ActionBtn_Click(object sender, RoutedEventArgs e)
    {
        // Checked in this order: ready to install first, then already downloading, and otherwise a
        // new download.
        if (UpdateManager.IsReadyToInstall)
        {
            if (MessageBox.Show(T("update.install.confirm", "Программа закроется для установки обновления.\n\nПродолжить?"),
                                T("update.install.title", "Установить обновление"),
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                UpdateManager.ApplyUpdateAndRestart(isAuto: false);
            }
            return;
        }

        if (UpdateManager.IsDownloading) return; // уже качает

        // Shows the bar at 0 right away and disables the button until the completed or failed
        // handler enables it again.
        ShowProgress(0);
        ActionBtn.IsEnabled = false;
        UpdateManager.StartDownloadInBackground(_info);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Клик по ссылке в блоке ручного скачивания — открываем её в браузере
    /// пользователя через ShellExecute. Юзер сам скачает установщик и
    /// запустит его, без клика по кнопке «Скачать и установить» внутри окна.
    /// </summary>
    private void ManualDownloadLink_Click(object sender, MouseButtonEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_info.Url)) return;
        // UseShellExecute must be true so that the URL opens in its default handler; .NET Core
        // sets it to false by default.
        Process.Start(new ProcessStartInfo(_info.Url) { UseShellExecute = true });
    }

    // ---------- Helpers ----------

    private void RefreshActionButton()
    {
        // Uses the same three-state order as ActionBtn_Click.
        if (UpdateManager.IsReadyToInstall)
        {
            ActionBtn.Content   = T("update.install", "Установить обновление");
            ActionBtn.IsEnabled = true;
        }
        else if (UpdateManager.IsDownloading)
        {
            ShowProgress(UpdateManager.DownloadProgress);
            ActionBtn.Content   = string.Format(T("update.downloading", "Скачиваю... {0:F0}%"), UpdateManager.DownloadProgress);
            ActionBtn.IsEnabled = false;
        }
        else
        {
            ActionBtn.Content   = T("update.download", "Скачать обновление");
            ActionBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only shows the bar; the completed and failed handlers hide it.
    /// </summary>
    private void ShowProgress(double pct)
    {
        ProgressBar.Value      = pct;
        ProgressBar.Visibility = Visibility.Visible;
    }
}
