using System.Text.Json;

namespace Cafe.Agent.Core;

/// <summary>
/// One protocol message: <c>{"type":…,"payload":…}</c>. The same line travels as one WebSocket text
/// frame to and from the control plane and as one line on the shell pipe.
/// </summary>
public sealed record AgentMessage(string Type, JsonElement Payload)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly JsonElement Empty = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// The message a line carries, or null for anything that is not a JSON object with a string
    /// <c>type</c>. A missing payload reads as an empty object.
    /// </summary>
    public static AgentMessage? TryParse(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
                return null;
            // Cloned so the payload outlives the document it was parsed from.
            return new AgentMessage(type.GetString()!,
                root.TryGetProperty("payload", out var payload) ? payload.Clone() : Empty);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The message written back as its protocol line.</summary>
    public string ToLine() => JsonSerializer.Serialize(new { type = Type, payload = Payload }, Json);
}
