using System.Globalization;
using System.Text.Json;
using EyeSuite.Core.Bus;

namespace EyeSuite.Core.Link;

/// <summary>
/// The <i>parseable</i>, versioned wire format of the Suite Link: one JSON line per message between
/// a standalone tool and the Monitor.
///
/// It deliberately knows nothing about pipes and holds no serializer state of its own: every
/// producer and every consumer must agree on this current logic, and it evolves one place.
/// </summary>
public static class WireFormat
{
    /// <summary>The single-instance, machine-wide pipe the Monitor hosts. Shared here so the
    /// standalone client can never drift onto a different name from the server it connects to.</summary>
    public const string PipeName = "EyeSuite26.Monitor";

    /// <summary>Protocol version. Bumped only when an existing field changes meaning.</summary>
    public const int Version = 1;

    /// <summary>
    /// Omits null members when writing, so an absent Vk (a non-double value) adds nothing to the
    /// line.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// The first line sent on every connection; V carries the protocol version so the Monitor can
    /// check it before reading events.
    /// </summary>
    public sealed record Hello(int V, string Id, int Pid, string ToolVersion);

    /// <summary>
    /// The on-the-wire envelope of a <see cref="BusEvent"/>; the event is rebuilt through its
    /// constructor on decode. <c>Vk</c> marks a value that was a double, so a whole-numbered double
    /// is not read back as an integer.
    /// </summary>
    public sealed record WireEvent(DateTime T, string P, string M, BusEventKind K, string A, string At,
                                   string Me, object? V, string Vt, double? Rt, string Ch, string? Vk = null);

    public static string Encode(Hello h) => JsonSerializer.Serialize(h, Json);

    public static string Encode(BusEvent e)
    {
        // Narrow first so Vk is decided on the value actually written: a float 2.0f becomes double
        // 2.0 and is tagged "d".
        var value = NeutralValue(e.Value);
        var w = new WireEvent(e.Timestamp, e.Protocol, e.SourceModule, e.Kind, e.Address, e.AddressText,
                              e.Meaning, value, e.ValueText, e.ResponseMs, e.Channel,
                              Vk: value is double ? "d" : null);
        // One line per message: the serializer does not indent by default, so the JSON holds no
        // raw newline to split a line.
        return JsonSerializer.Serialize(w, Json);
    }

    /// <summary>Null on a malformed hello (caller drops the connection rather than guess).</summary>
    public static Hello? DecodeHello(string line)
    {
        try { return JsonSerializer.Deserialize<Hello>(line, Json); } catch { return null; }
    }

    /// <summary>Null on a malformed envelope (caller skips the line rather than guess).</summary>
    public static BusEvent? DecodeEvent(string line)
    {
        try
        {
            // Without the Vk tag, a number that fits a long is read back as long, so 2.0 would
            // come back as 2.
            var w = JsonSerializer.Deserialize<WireEvent>(line, Json);
            if (w is null) return null;
            // Missing string fields become empty rather than null; the tenth constructor argument
            // is never sent and is always rebuilt as null.
            return new BusEvent(w.T, w.P ?? "", w.M ?? "", w.K, w.A ?? "", w.At ?? "", w.Me ?? "",
                                FromJson(w.V, w.Vk == "d"), w.Vt ?? "", null, w.Rt, w.Ch);
        }
        catch { return null; }
    }

    // Narrows a bus value to a JSON-neutral shape: integral types widen to long, floating types to
    // double, and anything else is sent as its invariant text rather than dropped.
    static object? NeutralValue(object? v) => v switch
    {
        null => null,
        bool or string or long or double => v,
        int or short or byte or sbyte or ushort or uint => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        float or decimal => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Only a JsonElement is unwrapped; arrays, objects and JSON null come back as null.
    /// </summary>
    static object? FromJson(object? v, bool isDouble)
    {
        if (v is not JsonElement e) return v;
        // A number too large for long, or one tagged as double, falls through to GetDouble.
        return e.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => !isDouble && e.TryGetInt64(out var l) ? (object)l : e.GetDouble(),
            JsonValueKind.String => e.GetString(),
            _ => null
        };
    }
}
