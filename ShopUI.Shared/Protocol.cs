/*
 * What both halves agree on to carry one Payload over the game's chat. A payload is serialized
 * with Json, then split into parts that each fit one chat message (MaxMessageBytes UTF-8 bytes,
 * marker included). Each part reads "[[SHOPUI]]<id>:<index>/<count>:<chunk>"; a Joiner collects
 * the parts of one id and gives the whole text back once all of them are in, whatever their order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ShopUI.Shared;

public static class Protocol
{
    public const string Marker = "[[SHOPUI]]";

    // The game's chat text holds at most 509 UTF-8 bytes.
    public const int MaxMessageBytes = 509;

    // Defaults are left out to keep messages short; non-ASCII text stays as UTF-8 instead of
    // \u escapes, which would take three times the room.
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static List<string> Split(Payload payload) => Split(JsonSerializer.Serialize(payload, Json));

    public static List<string> Split(string text)
    {
        string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        // Room for the widest header: up to 9999 parts of 480 bytes is far more than any payload.
        int budget = MaxMessageBytes - Encoding.UTF8.GetByteCount(Marker + id + ":9999/9999:");
        var chunks = new List<string>();
        var chunk = new StringBuilder();
        int bytes = 0;
        for (int i = 0; i < text.Length; i++)
        {
            // A surrogate pair is one character and is never cut in two.
            int length = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
            int size = Encoding.UTF8.GetByteCount(text.AsSpan(i, length));
            if (bytes + size > budget)
            {
                chunks.Add(chunk.ToString());
                chunk.Clear();
                bytes = 0;
            }
            chunk.Append(text, i, length);
            bytes += size;
            i += length - 1;
        }
        chunks.Add(chunk.ToString());

        var parts = new List<string>(chunks.Count);
        for (int i = 0; i < chunks.Count; i++)
            parts.Add($"{Marker}{id}:{i + 1}/{chunks.Count}:{chunks[i]}");
        return parts;
    }

    public sealed class Joiner
    {
        private readonly Dictionary<string, string[]> _pending = new();

        // Returns the joined text when this part completes its message, null while parts are
        // missing. A line that is not a part throws FormatException.
        public string Add(string line)
        {
            int idEnd = line != null && line.StartsWith(Marker, StringComparison.Ordinal) ? line.IndexOf(':', Marker.Length) : -1;
            int slash = idEnd < 0 ? -1 : line.IndexOf('/', idEnd);
            int bodyStart = slash < 0 ? -1 : line.IndexOf(':', slash);
            if (bodyStart < 0
                || !int.TryParse(line.AsSpan(idEnd + 1, slash - idEnd - 1), out int index)
                || !int.TryParse(line.AsSpan(slash + 1, bodyStart - slash - 1), out int count)
                || index < 1 || index > count)
                throw new FormatException($"not a ShopUI message part: {line}");

            string id = line.Substring(Marker.Length, idEnd - Marker.Length);
            if (!_pending.TryGetValue(id, out var parts) || parts.Length != count)
                _pending[id] = parts = new string[count];
            parts[index - 1] = line.Substring(bodyStart + 1);
            if (Array.IndexOf(parts, null) >= 0)
                return null;

            _pending.Remove(id);
            return string.Concat(parts);
        }

        public void Clear() => _pending.Clear();
    }
}
