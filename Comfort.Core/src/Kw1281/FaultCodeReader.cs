using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Comfort.Core.Kw1281;

/// <summary>One fault row read from a module.</summary>
public sealed class FaultCode
{
    public string Code { get; set; } = "";
    public string CodeDescription { get; set; } = "";

    public string StatusCode { get; set; } = "";
    public string StatusDescription { get; set; } = "";

    /// <summary>Debug: raw line from the controller.</summary>
    public string Raw { get; set; } = "";
}

public static class FaultCodeReader
{
    /// <param name="headerFound">
    /// Outer success: the module answered with a fault-code block. Rows are not part of the contract —
    /// an empty block is still a successful read with zero codes.
    /// </param>
    public static List<FaultCode> Parse(string output, out bool headerFound)
    {
        var list = new List<FaultCode>();
        // Empty entries are removed, so "\r\n" line breaks do not produce blank rows.
        var lines = (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var inFaults = false;
        headerFound = false;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (!inFaults)
            {
                // Everything before the "Fault codes" header is skipped, so console noise before
                // the block never turns into rows.
                if (line.StartsWith("Fault codes", StringComparison.OrdinalIgnoreCase))
                {
                    inFaults = true;
                    headerFound = true;
                }

                continue;
            }

            // Everything from the end-of-communication line onward is ignored.
            if (line.StartsWith("Sending EndCommunication", StringComparison.OrdinalIgnoreCase))
                break;

            // A "no fault" line is skipped, which is how an empty block yields zero codes while
            // headerFound stays true.
            if (string.IsNullOrWhiteSpace(line)
                || line.IndexOf("no fault", StringComparison.OrdinalIgnoreCase) >= 0)
                continue;

            // Format "00778 - 27-10 - Ignition switched off": code, status and an optional text.
            var m = Regex.Match(line, @"^\s*(\d+)\s*-\s*(\d{2,3}-\d{2})(?:\s*-\s*(.*))?$");
            if (m.Success)
            {
                var code = m.Groups[1].Value;
                var statusCode = m.Groups[2].Value;
                var statusText = m.Groups[3].Value?.Trim() ?? "";
                // The description from the status table takes precedence; the module's own text is
                // only the fallback.
                var statusDesc = FaultStatusManager.Describe(statusCode);
                if (string.IsNullOrWhiteSpace(statusDesc) && !string.IsNullOrWhiteSpace(statusText))
                    statusDesc = statusText;

                var desc = FaultCodeManager.Describe(code);
                list.Add(new FaultCode { Code = code, CodeDescription = desc, StatusCode = statusCode, StatusDescription = statusDesc, Raw = line });
            }
            else
            {
                // Unparsed row: keep the raw line.
                list.Add(new FaultCode { Code = "", StatusCode = "", StatusDescription = "", Raw = line });
            }
        }
        return list;
    }
}
