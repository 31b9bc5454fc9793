// Stand-in for the outside KW1281 library (BitFab.KW1281Test): a simulated module answers in place of a car.
//
// The port name names a folder: the port itself when it is a folder, else (a port such as COM3) the
// folder of that name inside the folder the environment variable KW1281_SIMULATION gives.
// Each module in it is a pair of files named by its bus address in hex:
//   46.bin   the module's EEPROM image (the CCM's covers 0x0000-0x51FF, the door windows included)
//   46.txt   one fact per line, "key value"; blank lines and lines starting with # are skipped:
//     ecu <text>              ident after "ECU:", e.g. "ecu 1C0959799C  46 Komfortgeraet HLO 0001"
//     coding <NNNNN>          software coding } printed together as
//     wsc <NNNNN>             workshop code   } "Software Coding 00259, Workshop Code: 01234"
//     ident <text>            an extra line that ReadIdent prints as "Ident: <text>"
//     doors <addr> ...        (CCM) its door controllers, e.g. "doors 42 52 62 72" (42 FS, 52 BF, 62 HL, 72 HR).
//                             ReadIdent lists each door: its own ecu text when the door's files exist, else
//                             "Tuersteuergeraet HL antwortet nicht"; the EEPROM window of a listed door
//                             (0x2000/0x3000/0x4000/0x5000, 512 bytes) is refused while that door has no files.
//     fault <dtc> <status>    a stored fault code; status is the raw status byte (155 prints as 27-10)
//     crash <dtc> <status>    a crash record (airbag): listed like a fault, kept by ClearFaultCodes,
//                             removed by ClearCrashData
//     adaptation <ch> <value> an adaptation channel and its saved value
//     group <n> <a> | <b> ... a measuring group, printed by "GroupRead n" as "Group n: a | b"
//     grouptext <n> <text>    a group answering with one whole-row text: "Group n (text): <text>"
//     actuator <name>         one output test step, in file order
//     skc <NNNNN>             the secret key code that GetSKC prints as "SKC: 01234"
//     protect <start> <len>   an EEPROM range that refuses writes ("WriteEeprom failed: ...")
// A module whose files are missing does not answer. Writes change the files.
using System.Globalization;
using System.Text;
using BitFab.KW1281Test.Ccm;

namespace BitFab.KW1281Test.Simulation;

/// <summary>A write into a range the module protects.</summary>
internal sealed class WriteRefusedException(string message) : IOException(message);

internal sealed class SimulatedModule
{
    private static readonly Dictionary<string, string> DoorLabels = new()
    {
        ["42"] = "FS", ["52"] = "BF", ["62"] = "HL", ["72"] = "HR",
    };

    private readonly string _folder;

    public int BusAddress { get; }

    private SimulatedModule(string folder, int busAddress)
    {
        _folder = folder;
        BusAddress = busAddress;
    }

    private string TxtPath => FilePath(BusAddress, ".txt");
    private string BinPath => FilePath(BusAddress, ".bin");
    private string FilePath(int busAddress, string extension)
        => Path.Combine(_folder, busAddress.ToString("X2", CultureInfo.InvariantCulture) + extension);

    public static SimulatedModule Connect(string port, int busAddress)
    {
        var root = Environment.GetEnvironmentVariable("KW1281_SIMULATION");
        var folder = Directory.Exists(port) || string.IsNullOrWhiteSpace(root) ? port : Path.Combine(root, port);
        if (!Directory.Exists(folder))
            throw new IOException($"The port '{port}' does not exist.");
        var module = new SimulatedModule(folder, busAddress);
        module.EnsureAnswers();
        return module;
    }

    /// <summary>Throws when the module's files are gone: it no longer answers.</summary>
    public void EnsureAnswers()
    {
        if (!Answers(BusAddress))
            throw new TimeoutException($"Module {BusAddress:X2} does not answer.");
    }

    private bool Answers(int busAddress)
        => File.Exists(FilePath(busAddress, ".txt")) && File.Exists(FilePath(busAddress, ".bin"));

    // ---- facts (.txt) ----

    private List<string> ReadLines() => File.ReadAllLines(TxtPath).ToList();

    private static (string Key, string Value)? Split(string line)
    {
        var text = line.Trim();
        if (text.Length == 0 || text.StartsWith('#')) return null;
        var space = text.IndexOf(' ');
        return space < 0 ? (text.ToLowerInvariant(), "") : (text[..space].ToLowerInvariant(), text[(space + 1)..].Trim());
    }

    private IEnumerable<string> Values(string key) => ReadLines()
        .Select(Split).Where(f => f?.Key == key).Select(f => f!.Value.Value);

    private string? Value(string key) => Values(key).FirstOrDefault();

    public string? EcuText => Value("ecu");

    /// <summary>The ECU line and the coding line, as printed at connect and by ReadIdent.</summary>
    public IEnumerable<string> IdentHeader()
    {
        var ecu = EcuText;
        if (ecu is not null) yield return "ECU: " + ecu;
        var coding = Value("coding");
        var wsc = Value("wsc");
        if (coding is not null || wsc is not null)
            yield return $"Software Coding {coding ?? "00000"}, Workshop Code: {wsc ?? "00000"}";
    }

    public IReadOnlyList<string> Actuators => Values("actuator").ToList();

    private IEnumerable<(int Address, string Controller)> Doors()
    {
        var listed = (Value("doors") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return CcmDumpPlan.DoorWindows.Where(d => listed.Contains(d.Controller));
    }

    private void RewriteLines(Func<string, bool> remove, string? append = null)
    {
        var lines = ReadLines().Where(l => !remove(l)).ToList();
        if (append is not null) lines.Add(append);
        File.WriteAllLines(TxtPath, lines);
    }

    // ---- EEPROM (.bin) ----

    private void CheckDoorWindows(int start, int length)
    {
        foreach (var (address, controller) in Doors())
        {
            var hit = start < address + CcmDumpPlan.WindowLength && address < start + length;
            if (hit && !Answers(int.Parse(controller, NumberStyles.HexNumber, CultureInfo.InvariantCulture)))
                throw new CcmRefusedException(
                    $"Access to 0x{address:X4}..0x{address + CcmDumpPlan.WindowLength - 1:X4} refused: door module {controller} does not answer.");
        }
    }

    public byte[] Read(int start, int length)
    {
        CheckDoorWindows(start, length);
        var image = File.ReadAllBytes(BinPath);
        if (start < 0 || length < 0 || start + length > image.Length)
            throw new ArgumentOutOfRangeException(nameof(start), $"Address range {start}+{length} is outside the EEPROM (0..{image.Length - 1}).");
        return image.AsSpan(start, length).ToArray();
    }

    private void Write(int start, byte[] data, Action<string> emit)
    {
        CheckDoorWindows(start, data.Length);
        foreach (var range in Values("protect"))
        {
            var parts = range.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int from = ParseNumber(parts[0]), to = from + ParseNumber(parts[1]);
            var first = Enumerable.Range(start, data.Length).FirstOrDefault(a => a >= from && a < to, -1);
            if (first >= 0)
            {
                var message = $"WriteEeprom failed: address {first} (${first:X4}) is write-protected.";
                emit(message);
                throw new WriteRefusedException(message);
            }
        }
        var image = File.ReadAllBytes(BinPath);
        if (start < 0 || start + data.Length > image.Length)
            throw new ArgumentOutOfRangeException(nameof(start), $"Address range {start}+{data.Length} is outside the EEPROM (0..{image.Length - 1}).");
        data.CopyTo(image, start);
        File.WriteAllBytes(BinPath, image);
    }

    // ---- commands ----

    /// <summary>
    /// Runs one command line; every output line goes to the result and to the progress. A
    /// failure throws; <paramref name="refusedWriteIsOutput"/> makes a refused write return its
    /// "WriteEeprom failed" output instead.
    /// </summary>
    public string Run(string command, IProgress<string>? progress, string? baseDirectory,
        bool refusedWriteIsOutput, CancellationToken ct)
    {
        var output = new StringBuilder();
        void Emit(string line)
        {
            ct.ThrowIfCancellationRequested();
            output.Append(line).Append(Environment.NewLine);
            progress?.Report(line);
        }

        ct.ThrowIfCancellationRequested();
        EnsureAnswers();
        try
        {
            Execute(Tokenize(command), baseDirectory, Emit);
        }
        catch (WriteRefusedException) when (refusedWriteIsOutput)
        {
        }
        return output.ToString();
    }

    private void Execute(IReadOnlyList<string> args, string? baseDirectory, Action<string> emit)
    {
        string Arg(int i) => i < args.Count ? args[i] : throw new ArgumentException($"{args[0]}: argument {i} is missing.");
        int Number(int i) => ParseNumber(Arg(i));
        string PathArg(int i) => baseDirectory is null ? Arg(i) : Path.Combine(baseDirectory, Arg(i));

        switch (args.Count == 0 ? "" : args[0].ToLowerInvariant())
        {
            case "readident":
                foreach (var line in IdentHeader()) emit(line);
                foreach (var ident in Values("ident")) emit("Ident: " + ident);
                foreach (var (_, controller) in Doors())
                {
                    var bus = int.Parse(controller, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    var door = Answers(bus) ? new SimulatedModule(_folder, bus).EcuText : null;
                    emit("Ident: " + (door ?? $"Tuersteuergeraet {DoorLabels[controller]} antwortet nicht"));
                }
                break;

            case "readfaultcodes":
                EmitFaultCodes(emit);
                break;

            case "clearfaultcodes":
                RewriteLines(l => Split(l)?.Key == "fault");
                if (Values("crash").Any()) EmitFaultCodes(emit);
                else emit("Fault codes cleared.");
                break;

            case "clearcrashdata":
                RewriteLines(l => Split(l)?.Key == "crash");
                emit("Crash data cleared.");
                break;

            case "dumpeeprom":
            {
                int start = Number(1), length = Number(2);
                var path = PathArg(3);
                File.WriteAllBytes(path, Read(start, length));
                emit($"Saved {length} bytes from address {start} to \"{path}\".");
                break;
            }

            case "loadeeprom":
            {
                int start = Number(1);
                var data = File.ReadAllBytes(PathArg(2));
                Write(start, data, emit);
                emit($"Loaded {data.Length} bytes at address {start}.");
                break;
            }

            case "writeeeprom":
            {
                int address = Number(1), value = Number(2);
                if (value is < 0 or > 255) throw new ArgumentException($"WriteEeprom: value {value} is not a byte.");
                Write(address, [(byte)value], emit);
                emit($"Wrote value {value} (${value:X2}) to address {address} (${address:X4}).");
                break;
            }

            case "readeeprom":
            {
                int address = Number(1);
                var value = Read(address, 1)[0];
                emit($"Address {address} (${address:X4}): Value {value} (${value:X2})");
                break;
            }

            case "getskc":
                emit("SKC: " + (Value("skc") ?? throw new InvalidOperationException("GetSKC: the module gave no SKC.")));
                break;

            case "adaptationread":
                emit("Adaptation value: " + AdaptationValue(Number(1)));
                break;

            case "adaptationtest":
                AdaptationValue(Number(1));
                emit("Adaptation value: " + AdaptationArgument(Number(2)));
                break;

            case "adaptationsave":
            {
                int channel = Number(1), value = AdaptationArgument(Number(2));
                AdaptationValue(channel);
                RewriteLines(l => Split(l) is { Key: "adaptation" } f && ParseNumber(f.Value.Split(' ')[0]) == channel,
                    $"adaptation {channel} {value}");
                emit("Adaptation value: " + value);
                break;
            }

            case "groupread":
            {
                var group = Number(1);
                var values = GroupValue("group", group);
                if (values is not null)
                    emit($"Group {group}: {values}");
                else
                    emit($"Group {group} (text): {GroupValue("grouptext", group) ?? throw new InvalidOperationException($"Group {group} is not available.")}");
                break;
            }

            case "actuatortest":
                foreach (var actuator in Actuators) emit("Actuator Test: " + actuator);
                emit("End of test.");
                break;

            default:
                throw new NotSupportedException($"Unknown command '{(args.Count == 0 ? "" : args[0])}'.");
        }
    }

    private void EmitFaultCodes(Action<string> emit)
    {
        var codes = Values("fault").Concat(Values("crash")).ToList();
        emit("Fault codes:");
        if (codes.Count == 0) emit("    No fault codes found.");
        foreach (var code in codes)
        {
            var parts = code.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int dtc = ParseNumber(parts[0]), status = ParseNumber(parts[1]);
            emit($"    {dtc:D5} - {status & 0x7F:D2}-{(status >> 7) * 10:D2}");
        }
    }

    private int AdaptationValue(int channel)
    {
        foreach (var fact in Values("adaptation"))
        {
            var parts = fact.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (ParseNumber(parts[0]) == channel) return ParseNumber(parts[1]);
        }
        throw new InvalidOperationException($"Adaptation channel {channel} is not available.");
    }

    private static int AdaptationArgument(int value) => value is >= 0 and <= 65535
        ? value
        : throw new ArgumentException($"Adaptation value {value} is outside 0..65535.");

    private string? GroupValue(string key, int group)
    {
        foreach (var fact in Values(key))
        {
            var space = fact.IndexOf(' ');
            if (space > 0 && ParseNumber(fact[..space]) == group) return fact[(space + 1)..].Trim();
        }
        return null;
    }

    /// <summary>Decimal, or hex with a 0x prefix (the airbag's "0x200").</summary>
    private static int ParseNumber(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? int.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
        : int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);

    /// <summary>Splits on spaces; double quotes group a path, backslashes are plain characters.</summary>
    private static List<string> Tokenize(string command)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var c in command)
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) tokens.Add(current.ToString());
                current.Clear();
                any = false;
                continue;
            }
            current.Append(c);
            any = true;
        }
        if (any) tokens.Add(current.ToString());
        return tokens;
    }
}
