using BitFab.KW1281Test;
using BitFab.KW1281Test.Ccm;
using System.Text;

namespace Comfort.Core.Kw1281;

public sealed record AirbagRunResult(int ExitCode, string StdOut, string StdErr, bool TimedOut);

/// <summary>
/// Runs a command on the airbag controller (bus address 15) through a CCM session
/// on the configured port and baud rate, collecting the session's startup log and
/// the command output.
///
/// The UI asks the interpreter functions in <see cref="AirbagPresenter"/> to turn an
/// <see cref="AirbagRunResult"/> into text.
/// </summary>
public static class AirbagRunner
{
    public const int UiAddress = 0x0F;

    public static async Task<AirbagRunResult> RunAsync(
        string command,
        Action<string>? onLine = null,
        CancellationToken ct = default)
    {
        var output = new StringBuilder();
        try
        {
            using BitFab.KW1281Test.Ccm.CcmSession session = await BitFab.KW1281Test.Ccm.CcmSession.OpenAsync(ConnectionSettings.Port, ConnectionSettings.Baud, Kw1281Session.ToBusAddress(UiAddress), ct);

            // The startup log goes into the output first, so StdOut holds the connection log
            // followed by the command output.
            output.Append(session.StartupLog);
            if (onLine != null)
            {
                foreach (string line in SplitLines(session.StartupLog))
                    onLine(line);
            }

            // Progress<T> posts each line to the synchronization context that is current here, so
            // a UI caller gets its lines on its own thread.
            IProgress<string>? lineProgress = onLine == null ? null : new Progress<string>(onLine);
            output.Append(await session.RunCommandAsync(command, lineProgress, ct));

            return new AirbagRunResult(0, output.ToString(), "", false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a timeout with exit code -1, and any output collected
            // before it is kept.
            return new AirbagRunResult(-1, output.ToString(), "Операция отменена.", true);
        }
        catch (Exception ex)
        {
            // The output collected before the failure is returned along with the exception
            // message, so partial startup logs are not lost.
            return new AirbagRunResult(1, output.ToString(), ex.Message, false);
        }
    }

    private static IEnumerable<string> SplitLines(string text)
    {
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            // Blank lines, including a trailing empty piece after the last newline, are not passed
            // on.
            if (line.Length > 0) yield return line;
        }
    }
}
