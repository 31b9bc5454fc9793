using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Text;

using System.Threading.Tasks;

using System.Text.Json;
using System.Windows.Threading;

/// <summary>
/// Окно прогресса обновления Comfort — ручной режим запуска апдейтера.
/// Показывает процент и этап установки, по завершении отсчитывает 5 с и закрывается.
/// Загружает тему так же, как главное приложение Comfort (из настроек пользователя),
/// а индикатор прогресса принимает от <see cref="UpdateCore.Run"/> через колбэк.
/// Пишет полный подробный журнал установки в тот же <c>actions.log</c>, что и АВТО-обновление
/// (<see cref="Program"/>, <see cref="UpdateCore"/>), с сообщениями формата
/// <c>[ГГГГ-ММ-ДД ЧЧ:мм:сс.fff] [Updater] …</c>, чтобы и по ручному обновлению можно было разбирать ошибки.
/// </summary>
public partial class UpdateProgressWindow : Window
{
    private readonly int _waitPid;
    private readonly string _installerPath;
    private readonly string _targetDir;
    private readonly string _launchExe;
    private readonly string _logPath;
    private StreamWriter? _logWriter;
    private int _secondsLeft = 5;
    private DispatcherTimer? _countdown;
    private bool _success;
    private string? _failureReason;

    public UpdateProgressWindow(
        int waitPid,
        string installerPath,
        string targetDir,
        string launchExe,
        string logPath)
    {
        // The theme loads before InitializeComponent so the window's controls pick up the merged
        // resources when they are created.
        LoadTheme(targetDir);
        InitializeComponent();

        _waitPid       = waitPid;
        _installerPath = installerPath;
        _targetDir     = targetDir;
        _launchExe     = launchExe;
        _logPath       = logPath;

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Подгружает тему оформления так же, как главное приложение Comfort:
    /// берёт выбранную пользователем тему из
    /// <c>%APPDATA%\kw1281-ui\settings.json</c> (поле <c>Theme</c>, напр.
    /// <c>"Themes/Theme.Dark.xaml"</c> или
    /// <c>"Themes/Theme.Light.xaml"</c>); <c>Themes/Theme.Dark.xaml</c> — запасной вариант.
    /// Файл темы ищется в каталоге установки, затем рядом с апдейтером.
    /// Любые ошибки здесь не мешают окну работать — падает
    /// только подгрузка темы.
    /// </summary>
    private static void LoadTheme(string targetDir)
    {
        try
        {
            // Default theme, used when settings.json or its Theme field is missing or blank.
            var themeUri = "Themes/Theme.Dark.xaml";

            // 1) выбранная пользователем тема из настроек приложения (settings.json из %APPDATA%\kw1281-ui).
            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "kw1281-ui", "settings.json");
            if (File.Exists(settingsPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (doc.RootElement.TryGetProperty("Theme", out var themeProp))
                {
                    var th = themeProp.GetString();
                    if (!string.IsNullOrWhiteSpace(th)) themeUri = th;
                }
            }

            // 2) файл темы ищем сначала в каталоге установки, затем рядом
            //    с этой сборкой апдейтера.
            var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            string? themePath = null;
            foreach (var dir in new[] { targetDir, appDirectory })
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                // GetFullPath resolves a relative Theme value against each folder in turn; the
                // first existing file wins, so the install folder takes priority.
                var candidate = Path.GetFullPath(Path.Combine(dir, themeUri));
                if (File.Exists(candidate)) { themePath = candidate; break; }
            }
            if (themePath is null) return; // файл темы не найден — остаётся тема по умолчанию

            var dict = new ResourceDictionary
            {
                Source = new Uri(themePath, UriKind.Absolute),
            };
            // The old dictionaries are cleared first so that only one theme's resources stay
            // active.
            Application.Current.Resources.MergedDictionaries.Clear();
            Application.Current.Resources.MergedDictionaries.Add(dict);
        }
        catch
        {
            /* тема не подгрузилась — окно работает на стилях по умолчанию */
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Открываем подробный журнал установки. Пишем тот же actions.log, что и АВТО-обновление
        // (Program / UpdateCore), с сообщениями формата "[ГГГГ-ММ-ДД ЧЧ:мм:сс.fff] [Updater] …",
        // чтобы и по ручному обновлению можно было разбирать ошибки.
        try
        {
            // AutoFlush — каждая строка сразу на диск, чтобы ничего не потерялось при сбое
            _logWriter = new StreamWriter(_logPath, append: true, Encoding.UTF8) { AutoFlush = true };
        }
        catch { /* журнал недоступен — работаем без него */ }
        Log("=== Comfort.Updater запущен (ручной режим) ===");
        Log($"Args: wait-pid={_waitPid} installer={_installerPath} target={_targetDir} launch={_launchExe}");

        // ── вся установка в фоновом потоке; прогресс UI приходит колбэком в UpdateCore.Run ──
        try
        {
            // The whole update runs off the UI thread, since it waits and sleeps for up to several
            // minutes; the UI only changes through Dispatcher.InvokeAsync.
            var outcome = await Task.Run(() => UpdateCore.Run(
                _waitPid,
                _installerPath,
                _targetDir,
                _launchExe,
                Log,                                // один и тот же журнал, что и в авто-обновлении
                (pct, status) => Dispatcher.InvokeAsync(() =>
                {
                    ProgressBar.Value = pct;
                    PercentText.Text  = $"{pct}%";
                    StatusText.Text   = status;
                })));
            _success = outcome.Ok;
            _failureReason = outcome.Reason;
        }
        catch (Exception ex)
        {
            Log($"КРИТИЧЕСКАЯ ОШИБКА: {ex}");
            // After a crash _failureReason stays null, so the window shows the generic error text.
            _success = false;
        }

        _logWriter?.Flush();
        _logWriter?.Close();

        ShowResult(_success);
    }

    private void ShowResult(bool success)
    {
        // On failure the bar and the percent stay at the last step reached, which shows where the
        // update stopped.
        ProgressBar.Value = success ? 100 : ProgressBar.Value;
        PercentText.Text  = success ? "100%" : PercentText.Text;
        StatusText.Text   = "";

        if (success)
        {
            DoneText.Text = "✓  Обновление установлено!";
        }
        else
        {
            DoneText.Text = string.IsNullOrWhiteSpace(_failureReason)
                ? "✕  Обновление завершилось с ошибкой."
                : "✕  " + _failureReason;
            DoneText.Foreground = Brushes.OrangeRed;
            DoneText.TextWrapping = TextWrapping.Wrap;
        }

        DonePanel.Visibility = Visibility.Visible;

        // ── обратный отсчёт 5 с, потом закрытие ─────────────────────
        _secondsLeft = 5;
        UpdateCountdown();

        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) =>
        {
            _secondsLeft--;
            // The tick first shows 4 and closes on the fifth tick, about 5 s after the result
            // appears.
            if (_secondsLeft <= 0)
            {
                _countdown.Stop();
                Close();
            }
            else
            {
                UpdateCountdown();
            }
        };
        _countdown.Start();
    }

    private void UpdateCountdown()
    {
        CountdownText.Text = $"Закрыть через {_secondsLeft} с.";
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The timer is stopped before Close so a tick that is already queued does not call Close a
        // second time.
        _countdown?.Stop();
        Close();
    }

    private void Log(string msg)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [Updater] {msg}";
        // Write errors are swallowed so the log can never stop the update; before the writer opens
        // or after it closes, lines are silently dropped.
        try { _logWriter?.WriteLine(line); } catch { }
    }
}
