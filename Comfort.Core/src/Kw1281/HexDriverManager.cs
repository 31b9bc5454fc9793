/*
 * Switches a detected HEX USB cable between its vendor driver and the WinUSB driver built into
 * Windows, and turns the cable's state into localized text for the settings tab. Detection goes
 * through the cable detector and the USB locator. Install and restore each build a PowerShell
 * script as text, strip its comment lines, encode it and run it elevated. The script writes
 * progress to a temporary log file, which is read back and deleted afterwards. The presenter uses
 * FindConnectedHex to pick a status and an action, and turns each operation's outcome into a
 * message.
 */
using BitFab.KW1281Test.Interface;
using Comfort.Core.Localization;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Comfort.Core.Kw1281;

/// <summary>
/// Подменяет драйвер HEX-кабеля на WinUSB - тот самый, что уже лежит в Windows и не
/// трогает ничего другого на компьютере.
///
/// <para>Свой драйвер Windows вправе принять только подписанным. Подписывает самоподписанный
/// сертификат, который создаётся на месте и живёт только пока установлен драйвер.</para>
/// </summary>
public static class HexDriverManager
{
    // По этому слову Comfort узнаёт «свой» пакет драйвера среди чужих.
    private const string Marker = "ComfortHexWinUsb";

    // Своё имя сертификата: не пересекается с тем, что устроил Ross-Tech.
    private const string CertificateSubject = "CN=Comfort HEX USB driver (local)";

    // GUID интерфейса устройства, который записывается в INF.
    private const string InterfaceGuid = "{5E1C3A4B-7F2D-4C8E-9A61-3B0D7C2E9F14}";

    /// <summary>
    /// True on any Windows version; elsewhere no driver work is attempted and FindConnectedHex
    /// returns null.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Install and restore are refused below Windows 10, and Describe uses this to offer no action
    /// on older systems.
    /// </summary>
    public static bool CanInstallDriver => OperatingSystem.IsWindowsVersionAtLeast(10);

    /// <summary>
    /// Returns the first connected cable of the HEX kind that the locator can place, along with its
    /// USB entry. It returns null off Windows or when no cable qualifies. A HEX cable reported as
    /// NotFound is skipped, so a later cable can still be returned.
    /// </summary>
    public static (VagCable Cable, UsbCableInfo Info)? FindConnectedHex()
    {
        if (!IsSupported)
            return null;

        foreach (var cable in VasyaCableDetector.FindConnectedCables())
        {
            if (cable.Kind != VagCableKind.RossTechHex)
                continue;
            var info = UsbCableLocator.FindRossTechCable(cable.SerialNumber);
            if (info.Driver != UsbCableDriver.NotFound)
                return (cable, info);
        }
        return null;
    }

    /// <summary>
    /// Ставит WinUSB на все поддерживаемые HEX. Результат никогда не null: отказ и отмена
    /// различаются по <see cref="HexDriverOperationResult.Cancelled"/>.
    /// </summary>
    public static Task<HexDriverOperationResult> InstallAsync()
        => RunElevatedAsync(BuildInstallScript);

    /// <summary>
    /// Runs the restore script, which deletes the marked driver packages and the local certificates
    /// and then rescans devices. The result has the same shape as InstallAsync's.
    /// </summary>
    public static Task<HexDriverOperationResult> RestoreVendorDriverAsync()
        => RunElevatedAsync(BuildRestoreScript);

    // ---- запуск с повышением прав ----

    private static async Task<HexDriverOperationResult> RunElevatedAsync(Func<string, string> buildScript)
    {
        // Platform checks return a failed, not-cancelled result with a message instead of
        // throwing, so callers handle them like any other failure.
        if (!IsSupported)
            return new(false, false, "Only Windows needs a driver.");
        if (!CanInstallDriver)
        {
            return new(false, false, "The Comfort driver needs Windows 10 or later.");
        }

        // A new GUID per run gives each script its own log file. The path is quoted into the
        // script, so the elevated process writes exactly where this process later reads.
        var logPath = Path.Combine(Path.GetTempPath(),
            $"comfort-hex-driver-{Guid.NewGuid():N}.log");
        // Комментарии нужны только для чтения; в EncodedCommand они путают разбор команды.
        var commands = string.Join("\n", buildScript(logPath).Split('\n')
            .Where(line => !line.TrimStart().StartsWith('#')));
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(commands));

        // Verb runas needs UseShellExecute set to true, and that rules out redirecting output.
        // This is why results travel back through the log file and the exit code rather than
        // stdout.
        var startInfo = new ProcessStartInfo
        {
            // PowerShell 5.1 - в любом Windows 10/11.
            FileName = FindNativePowerShell(),
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden "
                + "-EncodedCommand " + encoded,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };

        int exitCode;
        try
        {
            using var process = Process.Start(startInfo);
            // With shell execution, Process.Start may return null instead of a process, so this is
            // reported as a failure.
            if (process == null)
                return new(false, false, "PowerShell did not start.");
            await process.WaitForExitAsync().ConfigureAwait(false);
            // Both scripts exit 0 on success and 1 from their catch block, so the exit code alone
            // decides Success.
            exitCode = process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Отказ от запроса прав Windows сообщает кодом ERROR_CANCELLED.
            return new(false, true, string.Empty);
        }

        // If the log cannot be read it stays empty; if only the delete fails, the text already
        // read is kept. Either way the result still follows the exit code.
        var log = string.Empty;
        try
        {
            if (File.Exists(logPath))
            {
                log = File.ReadAllText(logPath);
                File.Delete(logPath);
            }
        }
        catch { /* журнал не главное */ }

        // For example, a script that threw exits with 1, so Success is false and the trimmed log,
        // ending in its ERROR line, is carried along for ResultText.
        return new(exitCode == 0, false, log.Trim());
    }

    // У 32-разрядного процесса на 64-битной Windows System32 перенаправляется в SysWOW64;
    // Sysnative ведёт к PowerShell собственной разрядности системы.
    private static string FindNativePowerShell()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var native = Path.Combine(windows, "Sysnative", "WindowsPowerShell", "v1.0", "powershell.exe");
        // Sysnative is visible only to a 32-bit process, so the File.Exists check also falls back
        // to System32 on 32-bit Windows.
        if (!Environment.Is64BitProcess && File.Exists(native))
            return native;
        return Path.Combine(windows, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
    }

    // ---- сценарий PowerShell ----

    internal static string BuildInf()
    {
        // Each known product ID becomes one model line under vendor ID 0403, written as four
        // upper-case hex digits; a PID of 0x1234, for example, gives USB\VID_0403&PID_1234.
        var ids = BitFab.KW1281Test.Interface.UsbCableLocator.RossTechProductIds
            .Select(pid => $"%DeviceName% = HexInstall, USB\\VID_0403&PID_{pid:X4}").ToArray();
        // The same model list is repeated in sections for x86, amd64 and arm64, named to match the
        // decorations in the Manufacturer line, so one INF serves all three architectures.
        var sections = string.Join("\r\n", new[] { "NTx86", "NTamd64", "NTarm64" }
            .Select(arch => $"[ComfortHex.{arch}]\r\n" + string.Join("\r\n", ids) + "\r\n"));
        // The text is normalised to CRLF line endings before it is written. The catalog later
        // hashes this exact text, and the Marker string inside it is what Remove-ComfortDrivers
        // searches for among the installed oem INF copies.
        return $$"""
            ; WinUSB for the Ross-Tech HEX cable, installed by Comfort ({{Marker}}).
            ; No executable code here: the driver is winusb.sys shipped with Windows.

            [Version]
            Signature   = "$Windows NT$"
            Class       = USBDevice
            ClassGuid   = {88BAE032-5A81-49f0-BC3D-A4FF138216D6}
            Provider    = %Provider%
            CatalogFile = comfort_hex.cat
            DriverVer   = 09/26/2026,1.0.0.0
            PnpLockdown = 1

            [Manufacturer]
            %Provider% = ComfortHex, NTx86, NTamd64, NTarm64

            {{sections}}
            [HexInstall]
            Include = winusb.inf
            Needs   = WINUSB.NT

            [HexInstall.Services]
            Include = winusb.inf
            Needs   = WINUSB.NT.Services

            [HexInstall.HW]
            AddReg = HexInstall.AddReg

            [HexInstall.AddReg]
            HKR,,DeviceInterfaceGUIDs,0x00010000,"{{InterfaceGuid}}"

            [Strings]
            Provider   = "Comfort"
            DeviceName = "Ross-Tech HEX (Comfort WinUSB)"
            Marker     = "{{Marker}}"
            """.Replace("\r", "").Replace("\n", "\r\n");
    }

    /// <summary>
    /// Wraps a value as a PowerShell single-quoted literal and doubles any embedded quotes, so
    /// paths and INF text pass through with no variable expansion; a'b becomes 'a''b'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Builds the comma-separated, quoted hardware-ID list for the install script's array, one
    /// entry per product ID, in the same format as the INF model lines.
    /// </summary>
    private static string HardwareIdList() => string.Join(",",
        BitFab.KW1281Test.Interface.UsbCableLocator.RossTechProductIds
            .Select(pid => Quote($"USB\\VID_0403&PID_{pid:X4}")));

    /// <summary>
    /// This shared start of both scripts stops on any error and defines Say, which appends UTF-8
    /// lines to the log. It also defines two cleanup functions: certificates are matched by exact
    /// subject in the Root, TrustedPublisher and My machine stores. Driver packages are matched by
    /// the marker text inside oem INF files, and each match is removed with pnputil, its output
    /// logged.
    /// </summary>
    private static string ScriptPrologue(string logPath) => $$"""
        $ErrorActionPreference = 'Stop'
        $log = {{Quote(logPath)}}
        function Say([string]$text) { Add-Content -LiteralPath $log -Value $text -Encoding UTF8 }
        function Remove-ComfortCertificates {
            foreach ($store in 'Root', 'TrustedPublisher', 'My') {
                Get-ChildItem "Cert:\LocalMachine\$store" |
                    Where-Object { $_.Subject -eq {{Quote(CertificateSubject)}} } |
                    ForEach-Object { Say "Removing certificate $($_.Thumbprint) from $store"; Remove-Item -LiteralPath $_.PSPath -DeleteKey -Force -ErrorAction SilentlyContinue; Remove-Item -LiteralPath $_.PSPath -Force -ErrorAction SilentlyContinue }
            }
        }
        function Remove-ComfortDrivers {
            Get-ChildItem "$env:SystemRoot\INF\oem*.inf" |
                Where-Object { Select-String -LiteralPath $_.FullName -Pattern {{Quote(Marker)}} -SimpleMatch -Quiet } |
                ForEach-Object {
                    Say "Removing driver package $($_.Name)"
                    Say (& "$env:SystemRoot\System32\pnputil.exe" /delete-driver $_.Name /uninstall /force 2>&1 | Out-String)
                }
        }
        """;

    /// <summary>
    /// The order matters. The INF is written before the catalog so its hash is captured. Earlier
    /// marked packages and certificates are removed before the new certificate exists, so the
    /// subject match cannot hit it. The private key is deleted in finally, whether signing
    /// succeeded or not. After pnputil adds the package, each hardware ID is updated in turn. One
    /// specific error code is logged as no device connected and skipped; any other error throws,
    /// making the script exit with 1.
    /// </summary>
    internal static string BuildInstallScript(string logPath) => ScriptPrologue(logPath) + $$"""

        try {
            # Папка пакета - только для администраторов и системы: подменить INF до подписи нельзя.
            $package = Join-Path $env:SystemRoot ('Temp\ComfortHexDriver-' + [guid]::NewGuid().ToString('N'))
            New-Item -ItemType Directory -Path $package | Out-Null
            & icacls.exe $package /inheritance:r /grant:r '*S-1-5-32-544:(OI)(CI)F' '*S-1-5-18:(OI)(CI)F' | Out-Null
            $inf = Join-Path $package 'comfort_hex.inf'
            $cat = Join-Path $package 'comfort_hex.cat'
            [IO.File]::WriteAllText($inf, {{Quote(BuildInf())}}, [Text.Encoding]::ASCII)

            # Прежняя установка не должна мешать: старый пакет и сертификат убираем.
            Remove-ComfortDrivers
            Remove-ComfortCertificates

            # Каталог только с хэшем INF - ничего постороннего в подпись не попадёт.
            New-FileCatalog -Path $inf -CatalogFilePath $cat -CatalogVersion 2.0 | Out-Null
            Say 'Catalog created'

            $cert = New-SelfSignedCertificate -Type CodeSigningCert -Subject {{Quote(CertificateSubject)}} `
                -CertStoreLocation Cert:\LocalMachine\My -KeyExportPolicy NonExportable `
                -KeyUsage DigitalSignature -HashAlgorithm SHA256 -NotAfter (Get-Date).AddYears(30)
            try {
                $cer = Join-Path $package 'comfort_hex.cer'
                Export-Certificate -Cert $cert -FilePath $cer | Out-Null
                Import-Certificate -FilePath $cer -CertStoreLocation Cert:\LocalMachine\Root | Out-Null
                Import-Certificate -FilePath $cer -CertStoreLocation Cert:\LocalMachine\TrustedPublisher | Out-Null
                $signature = Set-AuthenticodeSignature -LiteralPath $cat -Certificate $cert -HashAlgorithm SHA256
                Say "Catalog signature: $($signature.Status) $($signature.StatusMessage)"
                if ($signature.Status -ne 'Valid') { throw "The catalog could not be signed: $($signature.StatusMessage)" }
            }
            finally {
                # Закрытый ключ больше не нужен: без него этим сертификатом ничего не подписать.
                Remove-Item -LiteralPath ('Cert:\LocalMachine\My\' + $cert.Thumbprint) -DeleteKey -Force
                Say 'Private key deleted'
            }

            Say (& "$env:SystemRoot\System32\pnputil.exe" /add-driver $inf /install 2>&1 | Out-String)
            Say "pnputil exit code: $LASTEXITCODE"

            # pnputil ставит драйвер, только если он «лучше» текущего, а подпись Ross-Tech
            # весомее нашей. Поэтому на подключённый кабель ставим принудительно - как Zadig.
            Add-Type -Namespace ComfortDriver -Name NewDev -MemberDefinition @'
        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr hwnd, string hardwareId, string infPath, uint flags, out bool reboot);
        public static int Update(string hardwareId, string infPath) {
            bool reboot;
            return UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, hardwareId, infPath, 1, out reboot) ? 0 : Marshal.GetLastWin32Error();
        }
        '@
            $updated = 0
            foreach ($hardwareId in @({{HardwareIdList()}})) {
                # Код ошибки берём прямо в C#: между вызовами PowerShell успевает сделать свои.
                $err = [ComfortDriver.NewDev]::Update($hardwareId, $inf)
                if ($err -eq 0) { $updated++; Say "Installed for $hardwareId" }
                elseif ($err -eq -536870389) { Say "No device $hardwareId connected" }
                else { throw "Installing for $hardwareId failed: error $err ($((New-Object ComponentModel.Win32Exception $err).Message))" }
            }
            Say "Devices updated: $updated"
            Remove-Item -LiteralPath $package -Recurse -Force -ErrorAction SilentlyContinue
            exit 0
        }
        catch {
            Say "ERROR: $($_.Exception.Message)"
            exit 1
        }
        """;

    /// <summary>
    /// Removes only the packages and certificates that carry the marker and subject, then asks
    /// pnputil to rescan devices. It exits 0 even when there was nothing to remove, because the
    /// cleanup functions do nothing when nothing matches.
    /// </summary>
    internal static string BuildRestoreScript(string logPath) => ScriptPrologue(logPath) + """

        try {
            Remove-ComfortDrivers
            Remove-ComfortCertificates
            # Кабель без драйвера подхватит лучший из оставшихся - драйвер Ross-Tech, если он есть.
            Say (& "$env:SystemRoot\System32\pnputil.exe" /scan-devices 2>&1 | Out-String)
            exit 0
        }
        catch {
            Say "ERROR: $($_.Exception.Message)"
            exit 1
        }
        """;
}

/// <summary>
/// Holds the status message, the action a button should offer, and that button's label, which is
/// empty when the action is None.
/// </summary>
public sealed record HexDriverStatus(string Text, HexDriverAction Action, string ActionText);

/// <summary>
/// Что и как показывается на вкладке «Дополнительно».
/// </summary>
public static class HexDriverPresenter
{
    /// <summary>
    /// Looks the key up with an English fallback and turns literal backslash-n sequences into real
    /// line breaks, so translated strings can hold paragraph breaks.
    /// </summary>
    private static string T(string key, string fallback)
        => LocalizationManager.Instance.T(key, fallback).Replace("\\n", "\n");

    public static string Title => T("advanced.hexDriver.title", "Ross-Tech HEX cable driver");

    /// <summary>
    /// Checks run in this order: cable missing, Windows version, then the driver currently bound.
    /// WinUsb offers Restore. The vendor driver offers Install, with different text depending on
    /// whether its library is available. No driver, or any other service, also offers Install, and
    /// the other-service message names that service.
    /// </summary>
    public static HexDriverStatus Describe()
    {
        var found = HexDriverManager.FindConnectedHex();
        if (found is null)
        {
            return new(T("advanced.hexDriver.notConnected",
                    "The Ross-Tech HEX cable is not connected."),
                HexDriverAction.None, string.Empty);
        }
        if (!HexDriverManager.CanInstallDriver)
        {
            return new(T("advanced.hexDriver.needsWin10",
                    "The Ross-Tech HEX cable is connected. The Comfort driver can only be installed on Windows 10 or later; on this system use the Ross-Tech driver and its RT-USB.dll library."),
                HexDriverAction.None, string.Empty);
        }

        var install = T("advanced.hexDriver.install", "Install the Comfort driver");
        var info = found.Value.Info;
        return info.Driver switch
        {
            UsbCableDriver.WinUsb => new(T("advanced.hexDriver.comfort",
                    "The Ross-Tech HEX cable runs on the Comfort driver."),
                HexDriverAction.Restore, T("advanced.hexDriver.restore", "Restore the Ross-Tech driver")),
            UsbCableDriver.RossTech when UsbCableLocator.IsRossTechLibraryAvailable() => new(
                T("advanced.hexDriver.rossTech", "The Ross-Tech HEX cable runs on the Ross-Tech driver. Comfort works through it, nothing needs to be installed."),
                HexDriverAction.Install, install),
            // Без библиотек Ross-Tech работать через его драйвер нельзя:
            // остаётся совет поставить драйвер Comfort.
            UsbCableDriver.RossTech => new(
                T("advanced.hexDriver.rossTechNoLibrary", "The Ross-Tech HEX cable runs on the Ross-Tech driver, but neither FTDI's D2XX library nor a suitable RT-USB library was found for this build of Comfort. Install the Comfort driver."),
                HexDriverAction.Install, install),
            UsbCableDriver.None => new(T("advanced.hexDriver.none",
                    "No driver is installed for the Ross-Tech HEX cable."),
                HexDriverAction.Install, install),
            _ => new(string.Format(T("advanced.hexDriver.other",
                    "The Ross-Tech HEX cable runs on another driver ({0})."),
                info.Service),
                HexDriverAction.Install, install)
        };
    }

    /// <summary>
    /// Any action other than Restore, None included, gets the install confirmation text.
    /// </summary>
    public static string ConfirmText(HexDriverAction action) => action == HexDriverAction.Restore
        ? T("advanced.hexDriver.restore.confirm", "The Comfort driver will be removed and the cable will go back to the Ross-Tech driver, if it is installed. Administrator rights are required.\n\nContinue?")
        : T("advanced.hexDriver.install.confirm", "The cable will be switched to the Comfort driver (WinUSB, part of Windows). Administrator rights are required.\n\nWhile the Comfort driver is installed, VCDS will not see the cable. You can restore the Ross-Tech driver here at any time.\n\nContinue?");

    /// <summary>
    /// Returns null on cancel so nothing is shown; success yields a short message that depends on
    /// the action.
    /// </summary>
    public static string? ResultText(HexDriverAction action, HexDriverOperationResult result)
    {
        if (result.Cancelled)
            return null;
        if (result.Success)
        {
            return action == HexDriverAction.Restore
                ? T("advanced.hexDriver.restored", "The Comfort driver has been removed.")
                : T("advanced.hexDriver.installed", "The Comfort driver is installed.");
        }

        // On failure only the last six non-blank log lines are kept. A ten-line log ending in an
        // ERROR line, for example, shows lines five to ten, which still include the error.
        var details = string.Join("\n", result.Log.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.TrimEnd())
            .Where(line => line.Length > 0)
            .TakeLast(6));
        return T("advanced.hexDriver.failed", "Could not change the cable driver:") + "\n\n" + details;
    }
}
