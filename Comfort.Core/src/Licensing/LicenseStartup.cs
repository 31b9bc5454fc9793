/*
 * Runs the licence check at application start and decides whether the user must see a notice.
 * RunAsync tries to fetch a code from the server by machine hash when none is stored, then
 * evaluates the local code and puts the result in LicenseManager.StartupResult, which the later
 * steps read and replace. RunServerCheckAsync sends the licence id, machine hash, code and launch
 * count to the server and turns its answer into an updated StartupResult and an optional notice.
 * When the server is unreachable, TryApplyOfflineGrace may turn a hardware mismatch into Valid if
 * this machine was confirmed within 30 days. Settings are saved after each change so that the
 * code, launch count and last confirmation persist between runs.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Comfort.Core.Diagnostics;
using Comfort.Core.Settings;

namespace Comfort.Core.Licensing;

/// <summary>
/// Фоновая проверка лицензии при старте приложения.
/// </summary>
public static class LicenseStartup
{
    /// <summary>
    /// Entry point: возвращает LicenseNotice если нужно сообщить пользователю
    /// о проблеме с лицензией (отозвана / заблокирована / запуски исчерпаны / истекла).
    /// null — всё в порядке, продолжать нормально.
    /// </summary>
    public static async Task<LicenseNotice?> RunAsync(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // ── 1. Локального кода нет — попробовать получить с сервера ─────────
        if (string.IsNullOrWhiteSpace(settings.LicenseCode))
        {
            AppTraceLogger.Trace("STARTUP", "No local license. Trying to fetch from server...");

            // The server looks the licence up by the hash of this machine's fingerprint, the same
            // value later stored as the last confirmed machine hash.
            var machineHash = Comfort.Core.Licensing.LicenseManager.CreateRequestInfo().MachineHash;
            var fetchedCode = await LicenseServerChecker.FetchLicenseCodeAsync(machineHash).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(fetchedCode))
            {
                AppTraceLogger.Trace("STARTUP", "License fetched from server. Saving...");
                settings.LicenseCode = fetchedCode;
                // Persisting the fetched code before evaluation means that a crash later in
                // startup does not cause a second fetch on the next run.
                SettingsStore.Save();
                // Продолжаем — evaluate ниже подхватит кейс
            }
            else
            {
                AppTraceLogger.Trace("STARTUP", "No license on server for this machine.");
            }
        }

        // ── 2. Нет кода — нечего проверять ──────────────────────────────────
        if (string.IsNullOrWhiteSpace(settings.LicenseCode))
        {
            AppTraceLogger.Trace("STARTUP", "No license code in settings; skipping license startup.");
            return null;
        }

        AppTraceLogger.Trace("STARTUP", "License code detected. Running startup evaluation with consumeLaunch=true.");

        // ── 3. Локальная проверка с фиксацией запуска ───────────────────────
        // LicenseManager.Evaluate потребляет launch (инкрементирует счётчик).
        // Вызываем ОДИН раз за сессию приложения — при старте.
        LicenseManager.StartupResult = LicenseManager.Evaluate(settings, DateTime.UtcNow, consumeLaunch: true);
        // The evaluation has changed the launch counter in settings, so it is written out at once
        // and the consumed launch is not lost if the server call below fails or hangs.
        SettingsStore.Save();
        AppTraceLogger.Trace("STARTUP",
            $"Startup evaluation done. Status={LicenseManager.StartupResult.Status}; LicensedTo={LicenseManager.StartupResult.Payload?.LicensedTo ?? "-"}; Used={LicenseManager.StartupResult.LaunchesUsed}; Remaining={LicenseManager.StartupResult.LaunchesRemaining?.ToString() ?? "unlimited"}");

        // ── 4. Проверка с сервера ────────────────────────────────────────────
        var serverNotice = await RunServerCheckAsync(settings).ConfigureAwait(false);
        // A non-null server notice takes priority over the local Expired check below.
        if (serverNotice != null)
            return serverNotice;

        // ── 5. Лицензия просрочена при оффлайн ──────────────────────────────
        // result.Status == Expired — локальная проверка установила это.
        if (LicenseManager.StartupResult?.Status == LicenseValidationStatus.Expired)
        {
            // This is reached only if StartupResult is still Expired after the server step: for
            // example when the server is unreachable (grace does not cover Expired), answers
            // Offline or an unknown status, or no licence id could be read. An Active answer has
            // already reset the status to Valid.
            AppTraceLogger.Trace("STARTUP", "License expired. Showing warning, launching in limited mode.");
            return new LicenseNotice(
                LicenseNoticeKind.Expired,
                "Лицензия истекла",
                "Срок действия лицензии истёк.\n\nПрограмма будет запущена в ограниченном режиме.",
                IsError: false);
        }

        // ── 6. Всё в порядке — тихий запуск ─────────────────────────────────
        return null;
    }

    /// <summary>
    /// Strings without an offset are taken as UTC and strings with one are converted to UTC, so the
    /// result can be compared directly with DateTime.UtcNow; null, empty or unparsable input gives
    /// null.
    /// </summary>
    private static DateTime? ParseUtc(string? value)
    {
        if (!DateTime.TryParse(value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Если сервер недоступен, но это устройство уже подтверждалось сервером
    /// в течение последних 30 дней — не паниковать: работаем оффлайн со статусом Valid.
    /// </summary>
    private static void TryApplyOfflineGrace(AppSettings settings, LicenseValidationResult result)
    {
        // Грейс покрывает только расхождение железа: лицензия по-прежнему
        // выдана этому устройству — живое доказательство дало сбой только при сравнении
        // фингерпринтов. Expired / NoLicense / Blocked грейсом НЕ покрываются:
        // срок — это серверное решение, а не отказ связи.
        if (result.Status != LicenseValidationStatus.HardwareMismatch) return;

        // The timestamp is written in round-trip "O" format by the Active branch of
        // RunServerCheckAsync, so a missing or damaged value simply disables grace.
        var lastOk = ParseUtc(settings.LicenseServerLastOkUtc);
        if (lastOk is null)
        {
            AppTraceLogger.Trace("LICENSE_GRACE", "No successful server check on record - grace not applicable.");
            return;
        }

        var machineHash = result.MachineInfo.MachineHash;
        // The hash saved with the last Active answer must match the current one
        // (case-insensitive); a confirmation obtained for another machine does not extend to this
        // one.
        if (!string.Equals(settings.LicenseServerLastOkMachineHash, machineHash, StringComparison.OrdinalIgnoreCase))
        {
            AppTraceLogger.Trace("LICENSE_GRACE",
                $"Last server check was for another machine ({settings.LicenseServerLastOkMachineHash ?? "-"}), current is {machineHash} - grace not applicable.");
            return;
        }

        // Example: confirmed 10 days ago gives 10 days, which is inside the window, and the trace
        // reports 20 days left. A value up to one day in the future (−1 day) is still accepted,
        // and the trace then shows 30 days left.
        var offlineDays = DateTime.UtcNow - lastOk.Value;

        // окно вне диапазона — подделка или часы сбиты
        if (offlineDays > TimeSpan.FromDays(30) ||
            offlineDays < TimeSpan.FromDays(-1))
        {
            AppTraceLogger.Trace("LICENSE_GRACE",
                $"Last server check {lastOk.Value:O} is outside the 30-day window - grace not applied.");
            return;
        }

        // A hardware mismatch may come without a decoded payload, so the code is decoded again
        // here; grace needs a payload because the replaced result must carry one.
        var payload = result.Payload ?? LicenseManager.TryPeekPayload(settings.LicenseCode);
        if (payload is null)
        {
            AppTraceLogger.Trace("LICENSE_GRACE", "License code does not decode - grace not applied.");
            return;
        }

        // Only Status and Payload change; the launch counts and machine info from the local
        // evaluation are kept.
        LicenseManager.StartupResult = result with
        {
            Status = LicenseValidationStatus.Valid,
            Payload = payload,
        };

        AppTraceLogger.Trace("LICENSE_GRACE",
            $"Server offline, but it confirmed this machine {offlineDays.TotalDays:0} day(s) ago. Working offline; {Math.Max(0, 30 - (int)offlineDays.TotalDays)} day(s) of the 30-day window left.");
        return;
    }

    private static async Task<LicenseNotice?> RunServerCheckAsync(AppSettings settings)
    {
        // Reads the result stored by step 3 of RunAsync; without it there is nothing to send.
        var result = LicenseManager.StartupResult;
        if (result is null)
            return null;

        // Falls back to reading just the id from the code when the evaluation produced no payload,
        // for example on a hardware mismatch.
        var licenseId = result.Payload?.LicenseId
            ?? LicenseManager.TryPeekLicenseId(settings.LicenseCode);

        if (string.IsNullOrWhiteSpace(licenseId))
            return null; // нечего проверять на сервере

        AppTraceLogger.Trace("LICENSE_SERVER", $"Calling server check for license_id={licenseId}.");

        // The code is non-null here because RunAsync returns early when it is blank. The launch
        // count sent is the one after this session's launch was consumed.
        var serverResult = await LicenseServerChecker.CheckAsync(
            licenseId,
            result.MachineInfo.MachineHash,
            settings.LicenseCode!,
            result.LaunchesUsed).ConfigureAwait(false);

        // null = сервер недоступен — продолжаем офлайн со стартовым результатом
        if (serverResult is null)
        {
            AppTraceLogger.Trace("LICENSE_SERVER", "Server unreachable. Running in offline mode.");
            // The original local result is passed, so grace is judged on the status the evaluation
            // produced.
            TryApplyOfflineGrace(settings, result);
            return null;
        }

        AppTraceLogger.Trace("LICENSE_SERVER",
            $"Server responded: status={serverResult.Status}, launches_used={serverResult.LaunchesUsed}, launches_remaining={serverResult.LaunchesRemaining?.ToString() ?? "∞"}.");

        switch (serverResult.ParsedStatus)
        {
            case LicenseServerStatus.Active:
            {
                // Обновляем счётчик запусков и payload из ответа сервера
                // Сервер — источник истины: может показать что запуск был пропущен.
                var current = LicenseManager.StartupResult;
                // If StartupResult has no payload, the code is decoded again; if that also fails,
                // nothing is updated and the server's answer is ignored.
                var activePayload = current?.Payload
                    ?? LicenseManager.TryPeekPayload(settings.LicenseCode);

                if (activePayload is not null)
                {
                    DateTime? serverExpiry = null;
                    if (!string.IsNullOrWhiteSpace(serverResult.ExpiresAt)
                        && DateTime.TryParse(serverResult.ExpiresAt, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var exp))
                        serverExpiry = exp;

                    // Server values override the local payload: a non-blank name replaces
                    // LicensedTo, and a non-null MaxLaunches replaces the limit. Any non-null
                    // ExpiresAt replaces the expiry, so a blank or unparsable value gives a null
                    // expiry, which the trace shows as unlimited.
                    var updatedPayload = activePayload with
                    {
                        LicensedTo = !string.IsNullOrWhiteSpace(serverResult.LicensedTo)
                            ? serverResult.LicensedTo
                            : activePayload.LicensedTo,
                        ExpiresAtUtc = serverResult.ExpiresAt is not null ? serverExpiry : activePayload.ExpiresAtUtc,
                        MaxLaunches = serverResult.MaxLaunches ?? activePayload.MaxLaunches,
                    };

                    // синхронизируем счётчик запусков и факт серверного подтверждения
                    settings.LicenseLaunchCount       = serverResult.LaunchesUsed;
                    // This timestamp and the machine hash below are exactly what
                    // TryApplyOfflineGrace checks on a later run when the server cannot be
                    // reached.
                    settings.LicenseServerLastOkUtc   = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                    settings.LicenseServerLastOkMachineHash = result.MachineInfo.MachineHash;
                    SettingsStore.Save();

                    // Null from the server means no limit; the trace above shows it as ∞.
                    var effectiveLaunchesRemaining = serverResult.LaunchesRemaining;
                    if (current is null)
                    {
                        // This applies only if StartupResult was cleared while the server call was
                        // awaited; a fresh Valid result is then built from the current machine
                        // fingerprint.
                        var requestInfo = LicenseManager.CreateRequestInfo();
                        current = new LicenseValidationResult(
                            LicenseValidationStatus.Valid,
                            updatedPayload,
                            null,
                            null,
                            serverResult.LaunchesUsed,
                            effectiveLaunchesRemaining,
                            new MachineFingerprintInfo(
                                requestInfo.RequestedAtUtc,
                                requestInfo.MachineHash,
                                requestInfo.StableFields,
                                requestInfo.ExtendedFields),
                            null);
                    }

                    // Status is forced to Valid, so an Expired or HardwareMismatch result from the
                    // local evaluation is cleared by an Active answer.
                    LicenseManager.StartupResult = current with
                    {
                        Status            = LicenseValidationStatus.Valid,
                        Payload           = updatedPayload,
                        LaunchesUsed      = serverResult.LaunchesUsed,
                        LaunchesRemaining = effectiveLaunchesRemaining,
                    };

                    AppTraceLogger.Trace(
                        "LICENSE_SERVER",
                        $"Server Active: LicensedTo={updatedPayload.LicensedTo}; LaunchesUsed={serverResult.LaunchesUsed}; MaxLaunches={updatedPayload.MaxLaunches?.ToString() ?? "∞"}; Expiry={updatedPayload.ExpiresAtUtc?.ToString("O") ?? "unlimited"}");
                }

                return null;
            }

            case LicenseServerStatus.Offline:
                // An Offline answer leaves the local result untouched and skips grace, unlike an
                // unreachable server.
                return null;

            case LicenseServerStatus.NotFound:
            {
                // Лицензия удалена администратором — чистим локальный код
                AppTraceLogger.Trace("LICENSE_SERVER", "License not found on server. Clearing local copy.");
                // With the code cleared, the next startup takes step 1 again and asks the server
                // for a code for this machine.
                settings.LicenseCode = null;
                SettingsStore.Save();

                // No notice is returned, so the app continues silently with the status set to
                // NoLicense.
                BlockStartupResult(LicenseValidationStatus.NoLicense);
                return null;
            }

            case LicenseServerStatus.Revoked:
            {
                // Revoked also clears the stored code, while Suspended, Banned and
                // LaunchesExceeded keep it and only mark this session's result.
                settings.LicenseCode = null;
                SettingsStore.Save();

                BlockStartupResult(LicenseValidationStatus.Blocked);

                return new LicenseNotice(
                    LicenseNoticeKind.Revoked,
                    "Лицензия отозвана",
                    "Лицензия отозвана администратором.\n\nПрограмма будет запущена в ограниченном режиме.",
                    IsError: false);
            }

            case LicenseServerStatus.Suspended:
            {
                BlockStartupResult(LicenseValidationStatus.Blocked);

                return new LicenseNotice(
                    LicenseNoticeKind.Suspended,
                    "Лицензия приостановлена",
                    "Лицензия приостановлена.\n\nОбнаружена смена оборудования. Обратитесь к администратору.\n\nПрограмма будет запущена в ограниченном режиме.",
                    IsError: false);
            }

            case LicenseServerStatus.Banned:
            {
                BlockStartupResult(LicenseValidationStatus.Blocked);

                // Banned and LaunchesExceeded are the only notices marked IsError; Banned also
                // shows the server's own message text.
                return new LicenseNotice(
                    LicenseNoticeKind.Banned,
                    "Лицензия заблокирована",
                    $"Лицензия заблокирована.\n\n{serverResult.Message}\n\nПрограмма будет запущена в ограниченном режиме.",
                    IsError: true);
            }

            case LicenseServerStatus.LaunchesExceeded:
            {
                BlockStartupResult(LicenseValidationStatus.LaunchLimitReached);

                return new LicenseNotice(
                    LicenseNoticeKind.LaunchesExceeded,
                    "Лимит запусков исчерпан",
                    "Превышен лимит запусков лицензии.\n\nОбратитесь к администратору.\n\nПрограмма будет запущена в ограниченном режиме.",
                    IsError: true);
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Changes only the status of the current result; if StartupResult is null it does nothing.
    /// </summary>
    private static void BlockStartupResult(LicenseValidationStatus status)
    {
        var current = LicenseManager.StartupResult;
        if (current is not null)
            LicenseManager.StartupResult = current with { Status = status };
    }
}
