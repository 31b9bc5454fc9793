using System.Diagnostics;
using System.IO;

/// <summary>
/// Исход установки обновления.
/// <c>Reason</c> — понятное пользователю объяснение, если установка не удалась; для
/// успешного исхода равна <see langword="null"/>.
/// </summary>
internal readonly record struct UpdateOutcome(bool Ok, string? Reason);

/// <summary>
/// Общий цикл установки обновления Comfort. Используется и в авто-режиме
/// (запуск из Comfort.exe на этапе завершения работы), и в ручном
/// (окно прогресса <see cref="UpdateProgressWindow"/>).
///
/// Устанавливает через <c>.exe</c>-установщик Inno Setup <u>тихо</u>
/// (<c>/VERYSILENT</c>, без окон и кнопок).
///
/// Командная строка установщика:
/// <code>
/// "ComfortSetup.exe" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOICONS /SP- /FORCECLOSEAPPLICATIONS \
///   /LOG="%TEMP%\ComfortUpdater\inno-setup.log" /DIR="C:\Apps\Comfort"
/// </code>
/// Смысл флагов: <c>/VERYSILENT</c> — без интерфейса; <c>/SUPPRESSMSGBOXES</c> —
/// без диалогов; <c>/NORESTART</c> — без перезагрузки; <c>/NOICONS</c> — без ярлыков;
/// <c>/SP-</c> — без стартового окна; <c>/FORCECLOSEAPPLICATIONS</c> — принудительно закрыть
/// запущенные копии Comfort перед установкой (иначе они могут блокировать
/// перезапись файлов, и новая версия не установится).
/// <c>/DIR</c> включает режим обновления <b>на месте</b>: каталог установки берётся из
/// переданного пути. <c>/LOG</c> — подробный лог установки.
/// </summary>
internal static class UpdateCore
{
    /// <summary>Имя мьютекса успешного запуска Comfort (защита от повторного запуска).</summary>
    private const string AppMutexName = "ComfortSingleInstanceMutex";

    /// <summary>
    /// Ждёт, пока мьютекс приложения станет «свободен» (т. е. сам Comfort завершился).
    /// Возвращает <c>true</c>, если мьютекс свободен; <paramref name="timeout"/> — максимум ожидания.
    /// </summary>
    private static bool WaitForAppMutex(TimeSpan timeout, Action<string> log)
    {
        // The deadline uses UTC so that a change to the local clock during the wait cannot stretch
        // or cut it.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            // The mutex counts as free once no named mutex exists, which means every process
            // holding it has exited.
            if (!Mutex.TryOpenExisting(AppMutexName, out var m))
                return true;          // никто не держит
            // The handle is closed straight away, so the wait itself never keeps the mutex alive.
            m.Dispose();
            if (DateTime.UtcNow >= deadline)
            {
                log("Мьютекс ComfortSingleInstanceMutex всё ещё занят после ожидания.");
                return false;
            }
            Thread.Sleep(500);
        }
    }

    /// <summary>Запускает установщик до конца. Возвращает код выхода, −1 — не запустился.</summary>
    private static int RunInstaller(string installerPath, string targetDir, string innoLog, Action<string> log)
    {
        try
        {
            // /VERYSILENT — без интерфейса; /SUPPRESSMSGBOXES — без диалогов;
            // /NORESTART — без перезагрузки; /SP- — без стартового
            // окна; /NOICONS — без ярлыков; /FORCECLOSEAPPLICATIONS — закрыть запущенные
            // копии Comfort (иначе перезапись файлов может быть заблокирована);
            // /LOG — подробный лог установки.
            var psi = new ProcessStartInfo(installerPath)
            {
                Arguments =
                    "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOICONS /SP- /FORCECLOSEAPPLICATIONS "
                    + $"/LOG=\"{innoLog}\" "
                    + $"/DIR=\"{targetDir}\"",
                UseShellExecute = true,
            };

            // With UseShellExecute the start may return null instead of a process; that case is
            // reported as -1, the same as an exception.
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                log("ОШИБКА: не удалось запустить установщик.");
                return -1;
            }
            proc.WaitForExit();
            log(proc.ExitCode == 0
                ? "Установка завершена успешно (exit code 0)."
                : $"Установка завершилась с кодом {proc.ExitCode}. Лог установщика: {innoLog}");
            // Any non-zero code, including -1 for a failed start, makes the caller retry once.
            return proc.ExitCode;
        }
        catch (Exception ex)
        {
            log($"Ошибка при установке: {ex.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Файлы Comfort, без которых программа не запустится, — если какого-то нет,
    /// обновление нельзя считать выполненным.
    /// </summary>
    private static readonly string[] CoreFiles = new[]
    {
        "Comfort.exe",
        "Comfort.dll",
        "Comfort.Core.dll",
        "Comfort.runtimeconfig.json",
    };

    /// <summary>
    /// Какие из <see cref="CoreFiles"/> отсутствуют в каталоге установки.
    /// Используется, чтобы не объявить «Обновление установлено», когда Comfort
    /// в этом каталоге вообще не видно (например, если
    /// <c>/DIR</c> не распознался), — тогда показывается, что именно не найдено.
    /// </summary>
    private static string[] MissingFiles(string targetDir)
    {
        var missing = new List<string>();
        foreach (var name in CoreFiles)
        {
            try
            {
                // Any exception while checking a file, such as a malformed path, does not count
                // that file as missing.
                if (!File.Exists(Path.Combine(targetDir, name)))
                    missing.Add(name);
            }
            catch (Exception) { /* считаем Ok */ }
        }
        return missing.ToArray();
    }

    /// <summary>
    /// Список запущенных процессов Comfort через запятую (кроме самого апдейтера) —
    /// чтобы объяснить, почему установка не может начаться.
    /// </summary>
    private static string RunningComfortProcesses()
    {
        try
        {
            var names = new List<string>();
            foreach (var p in Process.GetProcesses())
            {
                // Each Process object is disposed after its name is read, so the loop does not
                // keep handles to every process.
                using var _ = p;
                // Names are matched by prefix, and the updater's own process is left out so it
                // does not list itself as a blocker.
                if (p.ProcessName.StartsWith("Comfort", StringComparison.OrdinalIgnoreCase)
                    && !p.ProcessName.Contains("Updater", StringComparison.OrdinalIgnoreCase))
                    names.Add(p.ProcessName + $" (PID {p.Id})");
            }
            // An empty string means nothing was found or the listing failed; the caller then
            // leaves the "Открыто" line out.
            return string.Join(", ", names);
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// <para>
    /// Полный цикл установки обновления: дождаться завершения работы Comfort, установить
    /// обновление и запустить приложение заново.
    /// </para>
    /// <para>
    /// Ожидание окончания: сначала до 30 с — пока процесс с <paramref name="waitPid"/> не
    /// завершится (то есть пока главное окно не закроется); затем до 60 с — пока не освободится
    /// общий мьютекс приложения ("ComfortSingleInstanceMutex"), который держит Comfort на всё
    /// время работы. Если мьютекс так и не освободился, установка не начинается — иначе
    /// файлы могут быть заняты и установщик завершится ошибкой.
    /// </para>
    /// </summary>
    /// <param name="waitPid">PID процесса Comfort; 0 — не ждать процесс.</param>
    /// <param name="installerPath">Полный путь к тихому установщику обновления.</param>
    /// <param name="targetDir">Каталог установки.</param>
    /// <param name="launchExe">Имя/абсолютный путь exe после установки; пустая строка — не запускать.</param>
    /// <param name="log">Консьюмер строк журнала; обязателен.</param>
    /// <param name="progress">Необязательный колбэк (процент 0–100, текущий шаг) для UI-индикации.</param>
    /// <returns>Исход установки; для авто-режима вызывающая сторона дополнительно пишет <c>Reason</c> в журнал.</returns>
    public static UpdateOutcome Run(
        int waitPid,
        string installerPath,
        string targetDir,
        string launchExe,
        Action<string> log,
        Action<int, string>? progress = null)
    {
        progress?.Invoke(0, "Ожидание завершения Comfort...");
        log($"Ожидание PID {waitPid}...");

        // A timeout on this wait is only logged and does not stop the update; the mutex wait below
        // decides.
        if (waitPid > 0)
        {
            try
            {
                var proc = Process.GetProcessById(waitPid);
                if (!proc.WaitForExit(30_000))
                    log("Превышено время ожидания 30 сек.");
                else
                    log("Процесс завершён.");
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when the PID no longer exists, so this
                // counts as the process having already exited.
                log("Процесс уже не существует.");
            }
        }

        // Short pause after the process exits before the mutex check.
        Thread.Sleep(600);

        // ── ждём, пока Comfort закроется: его мьютекс должен освободиться,
        //    иначе установщик не сможет перезаписать файлы.
        progress?.Invoke(5, "Ожидание закрытия Comfort...");
        if (!WaitForAppMutex(TimeSpan.FromSeconds(60), log))
        {
            var running = RunningComfortProcesses();
            log($"Установка не начата: Comfort ещё запущен. {running}");
            return new UpdateOutcome(false,
                "Comfort ещё запущен, поэтому обновление не установить.\n"
                + (running.Length > 0 ? $"Открыто: {running}.\n" : "")
                + "Закройте все окна Comfort и запустите обновление снова.");
        }

        // ── запускаем установщик Inno Setup ─────────────────────────
        if (!File.Exists(installerPath))
        {
            log($"ОШИБКА: установщик не найден: {installerPath}");
            return new UpdateOutcome(false, "Скачанный установщик не найден.");
        }

        log($"Тихая установка {Path.GetFileName(installerPath)} → {targetDir}");
        progress?.Invoke(10, "Установка обновления...");

        // лог установщика держим в %TEMP%
        var innoLog = Path.Combine(Path.GetTempPath(), "ComfortUpdater", "inno-setup.log");
        // If the folder cannot be created the installer still runs; only its log may be missing.
        try { Directory.CreateDirectory(Path.GetDirectoryName(innoLog)!); } catch (Exception) { }

        var exitCode = RunInstaller(installerPath, targetDir, innoLog, log);
        if (exitCode != 0)
        {
            // один повтор — на случай, если файлы Comfort ещё не были отпущены
            log("Повторяю установку через 5 секунд.");
            progress?.Invoke(40, "Повторная попытка установки...");
            // The pause before the retry adds to the earlier waits: at worst about 30 s + 0.6 s +
            // 60 s before the first attempt, and 5 s more before the second.
            Thread.Sleep(5000);
            // The retry writes to the same innoLog path as the first attempt.
            exitCode = RunInstaller(installerPath, targetDir, innoLog, log);
        }

        var installed = exitCode == 0;
        string? failureReason = installed
            ? null
            : $"Установщик завершился с кодом {exitCode}.\nПодробности: {innoLog}";

        // код выхода 0 не гарантирует, что Comfort теперь в каталоге: он читается
        // через /DIR, и если Inno Setup его не пропустил (или каталог указывает не
        // туда), всё равно получается успех без единого Comfort.exe.
        var missing = MissingFiles(targetDir);
        if (missing.Length > 0)
        {
            log($"Установка неполная, не хватает: {string.Join(", ", missing)}");
            installed = false;
            failureReason = "Установка получилась неполной — не хватает файлов: "
                          + string.Join(", ", missing) + ".\n"
                          + $"Запустите установщик вручную: {installerPath}";
        }

        if (!installed)
        {
            // On failure the installer is kept so it can be run by hand; only a verified install
            // deletes it.
            log($"Установщик оставлен для повторной установки: {installerPath}");
            return new UpdateOutcome(false, failureReason);
        }

        // при успешной установке сам скачанный установщик больше не нужен;
        // при ошибке его оставляем, чтобы пользователь мог установить вручную
        try { File.Delete(installerPath); log("Установщик удалён."); }
        catch (Exception ex) { log($"Установщик удалить не удалось: {ex.Message}"); }

        // ── запускаем Comfort ────────────────────────────────────────
        progress?.Invoke(100, "Запуск приложения...");
        if (!string.IsNullOrWhiteSpace(launchExe))
        {
            // A relative launch name is resolved against the install folder, not against the
            // updater's working directory.
            var exePath = Path.IsPathRooted(launchExe)
                ? launchExe
                : Path.Combine(targetDir, launchExe);
            log($"Запуск: {exePath} (exists={File.Exists(exePath)})");
            // A missing exe or a failed start is only logged; the outcome stays a success because
            // the files were already checked.
            if (File.Exists(exePath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    log($"Ошибка запуска: {ex.Message}");
                }
            }
            else
            {
                log($"ПРЕДУПРЕЖДЕНИЕ: файл не найден: {exePath}");
            }
        }

        log("=== Обновление завершено ===");
        return new UpdateOutcome(true, null);
    }
}
