using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

/// <summary>
/// Reads a <see cref="PendingActionKind"/> from either its name or its number, and maps
/// anything it does not know to <see cref="PendingActionKind.Unknown"/> instead of failing
/// the whole message. Writes the name.
/// </summary>
public sealed class TolerantPendingActionKindConverter : JsonConverter<PendingActionKind>
{
    public override PendingActionKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
        {
            // A number outside int range, or one with no named member, becomes Unknown rather than
            // an exception.
            if (!reader.TryGetInt32(out var number) || !Enum.IsDefined(typeof(PendingActionKind), number))
                return PendingActionKind.Unknown;
            // Safe to cast here only because IsDefined just confirmed the value names a member.
            return (PendingActionKind)number;
        }

        // Null, booleans, objects and arrays all land on Unknown; the reader is not advanced past
        // an object or array here.
        if (reader.TokenType != JsonTokenType.String)
            return PendingActionKind.Unknown;

        var text = reader.GetString();
        // Matching ignores case, so "jamssubmit" reads as SolsanexSubmit. A numeric string such as "9"
        // also parses, and a digit string naming no member becomes Unknown, as a number does.
        if (!Enum.TryParse<PendingActionKind>(text, true, out var kind) || !Enum.IsDefined(kind))
            return PendingActionKind.Unknown;
        return kind;
    }

    public override void Write(Utf8JsonWriter writer, PendingActionKind value, JsonSerializerOptions options)
    {
        // Writes the member name, so a node and a backend that number members differently still
        // agree on the wire.
        writer.WriteStringValue(value.ToString());
    }
}

/// <summary>
/// Named kind of action to execute locally. Mirrors cloud-backend PendingAction.kind.
/// A fresh deploy of either service does not roll every node at once.
/// </summary>
[JsonConverter(typeof(TolerantPendingActionKindConverter))]
public enum PendingActionKind
{
    /// <summary>
    /// Kept negative so it never collides with a kind the backend numbers from zero upward.
    /// </summary>
    Unknown = -1,

    // Legacy connector kinds (still accepted for backwards compat)
    Context = 0,
    /// <summary>
    /// Existing numbers must never be reused or reordered, because numeric payloads map straight
    /// onto them.
    /// </summary>
    Execute = 1,
    ServiceStart = 2,
    ServiceDiscover = 3,
    ControlMExecute = 4,
    ControlMDiscover = 5,
    SkybotExecute = 6,
    SkybotTest = 7,
    SkybotLog = 8,
    SolsanexSubmit = 9,
    SolsanexResolveJob = 10,
    ScriptRun = 11,
    ScriptList = 12,

    // New Adapter-backed kinds
    SolsanexTreeScan = 13,
    SolsanexEntryStatus = 14,
    SolsanexEntryLog = 15,
    GoAnywhereExecute = 16,
    GoAnywhereLog = 17,
    GoAnywhereDiscover = 18,
    TidalExecute = 19,
    TidalLog = 20,
    TidalDiscover = 21,

    // Grafana verbs
    GrafanaTest = 22,
    GrafanaAnnotate = 23,
    GrafanaSilence = 24,
    GrafanaExpireSilence = 25,
    GrafanaRuleState = 26,
    GrafanaImage = 27
}
