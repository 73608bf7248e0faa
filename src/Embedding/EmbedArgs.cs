using System.Globalization;

namespace EyeSuite.Core.Embedding;

/// <summary>
/// The contract between a host and the embedded tool: how a process learns
/// that it is being rehosted. Kept in one place so the host's writer and the
/// tool's reader can never drift apart.
/// </summary>
public static class EmbedArgs
{
    public const string HostArg = "--eyesuite-host";

    /// <summary>
    /// Returns the host HWND if the arguments request embedded mode. Accepts the handle as either
    /// a plain decimal or a <c>0x</c> hex string, as a separate argument or after <c>=</c>.
    /// </summary>
    public static bool TryGetHost(IReadOnlyList<string> args, out nint host)
    {
        host = 0;
        // A null list or a null element is treated as "not embedded" rather than throwing.
        if (args is null) return false;

        for (int i = 0; i < args.Count; i++)
        {
            var a = args[i] ?? "";
            string? value = null;

            // The flag is matched case-insensitively; with the space form the next argument is the
            // value, and a flag as last argument gives none.
            if (a.Equals(HostArg, StringComparison.OrdinalIgnoreCase))
                value = i + 1 < args.Count ? args[i + 1] : null;
            else if (a.StartsWith(HostArg + "=", StringComparison.OrdinalIgnoreCase))
                value = a[(HostArg.Length + 1)..];

            // An unparseable value does not stop the scan; a later occurrence of the flag can
            // still succeed.
            if (value is not null && TryParseHandle(value, out host)) return true;
        }
        return false;
    }

    /// <summary>Command-line form the host passes when spawning the tool embedded in a region.</summary>
    public static string ArgumentsFor(nint host) => $"{HostArg} {host.ToString(CultureInfo.InvariantCulture)}";

    static bool TryParseHandle(string s, out nint host)
    {
        host = 0;
        s = s.Trim();
        long value;
        bool ok = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
            : long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        // Zero is refused, so "--eyesuite-host 0" is not embedded mode; "0x" with no digits fails
        // to parse.
        if (!ok || value == 0) return false;
        host = (nint)value;
        return true;
    }
}
