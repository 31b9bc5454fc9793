/*
 * Runs an external reader program on a port inside a modal window, shows estimated progress from
 * its output, and returns success or an error message. RunAsync shows the dialog, starts
 * RunProcess when the window loads, and completes its task with the result. RunProcess starts the
 * process and reads standard output and standard error concurrently through ReadStreamAsync, which
 * passes each line to ProcessLine to log it and move the target percent. Two dispatcher timers
 * move the shown percentage toward that target. After the process exits, the dump file must exist
 * and be at least half the expected size.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Comfort.UI
{
    public partial class CcmReaderProgressDialog : Window
    {
        /// <summary>
        /// Progress is the count of hex bytes seen divided by this, and a dump shorter than half of
        /// it (20992 / 2 = 10496 bytes) is rejected.
        /// </summary>
        public const int ExpectedDumpBytes = 20992;

        private Process _process;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Window_Closing reads these two flags to decide whether the window may close.
        /// </summary>
        private volatile bool _cancelRequested;
        private volatile bool _finished;
        /// <summary>
        /// _targetPercent is where progress should be and _displayPercent is what the bar shows;
        /// AnimateTick closes the gap between them.
        /// </summary>
        private double _targetPercent;
        private double _displayPercent;
        private DispatcherTimer _animTimer;
        /// <summary>
        /// Running count of "0x" tokens seen on standard output.
        /// </summary>
        private int _bytesRead;

        public CcmReaderProgressDialog()
        {
            InitializeComponent();
        }

        public static async Task<(bool ok, string error)> RunAsync(Window owner, string exePath, string port, string workingDir, string dumpPath, string titleText, string waitingText)
        {
            var dlg = new CcmReaderProgressDialog { Owner = owner };
            dlg.TitleText.Text = titleText;
            dlg.StatusText.Text = waitingText;

            // RunContinuationsAsynchronously keeps code awaiting this task from running inline
            // inside the Loaded handler when TrySetResult is called.
            var tcs = new TaskCompletionSource<(bool ok, string error)>(TaskCreationOptions.RunContinuationsAsynchronously);

            dlg.Loaded += async (_, _) =>
            {
                var result = await dlg.RunProcess(exePath, port, workingDir, dumpPath);
                tcs.TrySetResult(result);
                dlg.Close();
            };

            // ShowDialog runs a nested message loop until the window closes; the task completes
            // only when RunProcess returns, which after a cancel can be later than the close.
            dlg.ShowDialog();
            return await tcs.Task;
        }

        private async Task<(bool ok, string error)> RunProcess(string exePath, string port, string workingDir, string dumpPath)
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // An 80 ms timer at Render priority drives the easing animation.
            _animTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(80) };
            _animTimer.Tick += (_, _) => AnimateTick();
            _animTimer.Start();

            // While no data has arrived, the target rises 0.4 every 400 ms until it reaches 5, so
            // after about 5 s the bar sits near 5%.
            var initTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            initTimer.Tick += (_, _) =>
            {
                if (_targetPercent < 5) _targetPercent += 0.4;
            };
            initTimer.Start();

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = port,
                    WorkingDirectory = workingDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.Latin1,
                    StandardErrorEncoding = Encoding.Latin1
                };

                _process = new Process { StartInfo = psi };
                _process.Start();
                // Closing standard input at once means the child sees end of input if it reads
                // from it.
                _process.StandardInput.Close();

                // Both pipes are drained at the same time so neither fills up and stalls the
                // child.
                var stdoutTask = ReadStreamAsync(_process.StandardOutput, false, token);
                var stderrTask = ReadStreamAsync(_process.StandardError, true, token);

                // WaitForExit blocks, so it runs on the thread pool to keep the UI responsive.
                await Task.Run(() => _process.WaitForExit());

                initTimer.Stop();

                // Awaiting the readers after exit makes sure trailing output is processed before
                // the result is judged.
                await stdoutTask;
                await stderrTask;

                if (token.IsCancellationRequested)
                    return (false, "Отменено пользователем.");

                if (!File.Exists(dumpPath))
                    return (false, "Файл дампа не создан после завершения ccmreader.exe.");

                var fi = new FileInfo(dumpPath);
                if (fi.Length < ExpectedDumpBytes / 2)
                    return (false, $"Файл дампа слишком мал ({fi.Length} байт).");

                // Jumping to 100% and pausing 400 ms lets the user see completion before the
                // dialog closes.
                _targetPercent = 100;
                _displayPercent = 100;
                ApplyDisplay(100);
                await Task.Delay(400);

                return (true, null);
            }
            catch (OperationCanceledException)
            {
                return (false, "Отменено пользователем.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
            finally
            {
                // Setting _finished lets Window_Closing accept the Close call in RunAsync.
                _finished = true;
                _animTimer.Stop();
                initTimer.Stop();
                try
                {
                    if (_process != null && !_process.HasExited)
                        _process.Kill(entireProcessTree: true);
                }
                catch { }
                _cts.Dispose();
            }
        }

        private async Task ReadStreamAsync(StreamReader reader, bool isError, CancellationToken token)
        {
            var sb = new StringBuilder();
            var buf = new char[256];

            try
            {
                int read;
                // Text is read in 256-character chunks, and since a line can span chunks it builds
                // up in sb until a newline appears.
                while ((read = await reader.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                {
                    if (token.IsCancellationRequested) break;

                    sb.Append(buf, 0, read);

                    int nl;
                    while ((nl = IndexOf(sb, '\n')) >= 0)
                    {
                        // TrimEnd drops the carriage return of CRLF line endings.
                        var line = sb.ToString(0, nl).TrimEnd('\r');
                        sb.Remove(0, nl + 1);
                        ProcessLine(line, isError);
                    }
                }

                // Text left without a final newline at end of stream is handled as one last line.
                if (sb.Length > 0) ProcessLine(sb.ToString(), isError);
            }
            catch { }
        }

        private void ProcessLine(string line, bool isError)
        {
            if (string.IsNullOrEmpty(line)) return;

            if (isError)
            {
                AppendLog("[err] " + line);
                return;
            }

            // Each "0x" counts as one byte, so when 10496 bytes have been counted the target is
            // 50.
            var hexCount = CountHexTokens(line);
            if (hexCount > 0)
            {
                _bytesRead += hexCount;
                // The cap at 99 leaves 100 to the completion line or the final file check.
                _targetPercent = Math.Min(99, (_bytesRead * 100.0) / ExpectedDumpBytes);
                // True only for the first hex line, so the start of the data is logged once.
                if (_bytesRead == hexCount)
                    AppendLog($"[hex] данные пошли ({hexCount} байт в первой строке)");
            }
            else if (line.Contains("OK", StringComparison.OrdinalIgnoreCase) &&
                     line.Contains("eeprom", StringComparison.OrdinalIgnoreCase))
            {
                // A line containing both "OK" and "eeprom" in any case marks completion.
                _targetPercent = 100;
                AppendLog("[done] " + line);
            }
            else
            {
                AppendLog("[out] " + line);
            }
        }

        private static int IndexOf(StringBuilder sb, char ch)
        {
            for (int i = 0; i < sb.Length; i++)
                if (sb[i] == ch) return i;
            return -1;
        }

        /// <summary>
        /// Counts non-overlapping ordinal matches of "0x", so "0x0x" gives 2.
        /// </summary>
        private static int CountHexTokens(string line)
        {
            int count = 0, idx = 0;
            while ((idx = line.IndexOf("0x", idx, StringComparison.Ordinal)) >= 0)
            {
                count++;
                idx += 2;
            }
            return count;
        }

        private void AppendLog(string line)
        {
            // ProcessLine runs on thread-pool threads because the reads use ConfigureAwait(false),
            // so text box updates are posted to the dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                LogBox.AppendText(line + Environment.NewLine);
                LogBox.ScrollToEnd();
            });
        }

        private void AnimateTick()
        {
            if (_displayPercent >= _targetPercent) return;

            // The step is 18% of the remaining gap, but at least 0.5: display 0 and target 50
            // gives a step of 9, and the result never overshoots the target.
            double step = Math.Max(0.5, (_targetPercent - _displayPercent) * 0.18);
            _displayPercent = Math.Min(_targetPercent, _displayPercent + step);
            // Flooring means the bar shows 100 only once the display value reaches 100.
            ApplyDisplay((int)Math.Floor(_displayPercent));
        }

        private void ApplyDisplay(int pct)
        {
            ProgressBar.Value = pct;
            PercentText.Text = $"{pct}%";
            // The byte text uses the unfloored _displayPercent, so 50% shows 10496 of 20992.
            SizeText.Text = pct > 5 ? $"{(int)(_displayPercent / 100.0 * ExpectedDumpBytes)} / {ExpectedDumpBytes} байт" : "";
            StatusText.Text = pct == 0 ? "Подключение к блоку..." :
                              pct < 8  ? "Инициализация, медленный старт KWP1281..." :
                              pct >= 100 ? "Завершение..." : "Считывание EEPROM...";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelRequested = true;
            CancelButton.IsEnabled = false;
            StatusText.Text = "Отмена...";
            // Cancelling the token and killing the process tree lets WaitForExit return, and
            // _finished is set before Close so Window_Closing allows it.
            _cts?.Cancel();
            try { _process?.Kill(entireProcessTree: true); } catch { }
            _finished = true;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Refuses to close while a run is in progress and cancel was not pressed.
            if (!_cancelRequested && !_finished) e.Cancel = true;
        }
    }
}
