using System.Collections.Concurrent;
using System.Text;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// The last few KB each connection received, in memory only. "Check my connection" reports the
/// control characters and the shape of this data (letters and digits masked), never its content,
/// so no patient details leave the PC.
/// </summary>
public static class CaptureRing
{
    private const int Capacity = 4096;
    private static readonly ConcurrentDictionary<long, Queue<byte>> Rings = new();

    private static readonly (byte b, string name)[] Controls =
    [
        (TapFramer.STX, "STX"), (TapFramer.ETX, "ETX"), (TapFramer.ETB, "ETB"), (TapFramer.ENQ, "ENQ"), (TapFramer.ACK, "ACK"), (TapFramer.NAK, "NAK"),
        (TapFramer.EOT, "EOT"), (TapFramer.VT, "VT"), (TapFramer.FS, "FS"), (TapFramer.CR, "CR"), (TapFramer.LF, "LF"),
    ];

    internal static bool IsControl(byte b) => Array.Exists(Controls, c => c.b == b);

    public static void Add(long connectionId, byte[] buffer, int count)
    {
        var ring = Rings.GetOrAdd(connectionId, _ => new Queue<byte>(Capacity));
        lock (ring)
        {
            // Only the newest Capacity bytes matter.
            for (int i = Math.Max(0, count - Capacity); i < count; i++)
            {
                if (ring.Count == Capacity) ring.Dequeue();
                ring.Enqueue(buffer[i]);
            }
        }
    }

    private static byte[] Copy(long connectionId)
    {
        if (!Rings.TryGetValue(connectionId, out var ring)) return [];
        lock (ring) return ring.ToArray();
    }

    /// <summary>How many of each control character was seen, e.g. "STX 3, ETX 3, CR 12".</summary>
    public static string ControlSummary(long connectionId)
    {
        var data = Copy(connectionId);
        if (data.Length == 0) return "no bytes captured";
        var parts = Controls.Select(c => (c.name, n: data.Count(x => x == c.b))).Where(p => p.n > 0)
            .Select(p => $"{p.name} {p.n}").ToList();
        return $"{data.Length} bytes; " + (parts.Count == 0 ? "no control characters" : string.Join(", ", parts));
    }

    /// <summary>
    /// The data with every letter as 'a', every digit as '9' and other bytes above ASCII as '?';
    /// control characters are named, punctuation stays, so the framing and field layout show.
    /// </summary>
    public static string Shape(long connectionId, int max)
    {
        var sb = new StringBuilder();
        foreach (var b in Copy(connectionId))
        {
            if (sb.Length >= max) break;
            var c = (char)b;
            var ctl = Array.Find(Controls, x => x.b == b).name;
            sb.Append(ctl is not null ? $"<{ctl}>"
                : char.IsAsciiLetter(c) ? "a"
                : char.IsAsciiDigit(c) ? "9"
                : b is >= 0x20 and < 0x7F ? c.ToString()
                : "?");
        }
        return sb.Length > max ? sb.ToString(0, max) : sb.ToString();
    }
}
