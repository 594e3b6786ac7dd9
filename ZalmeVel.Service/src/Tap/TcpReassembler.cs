using System.Buffers.Binary;
using System.Net;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// Turns the copy of the traffic between the LIS and the analyzer into
/// the byte stream between the two programs, from packets that do not
/// always arrive in order.
///
/// Missing bytes are given up on after a fixed time instead of holding
/// the rest of the stream hostage: a message that cannot be completed
/// loses nothing but itself.
/// </summary>
public sealed class TcpReassembler
{
    /// <summary>
    /// Not thread-safe; every caller holds a lock on this instance.
    /// </summary>
    private readonly Filter _filter;
    private readonly Sink _sink;
    public long Packets, Matched, Retransmitted, Skipped;

    private sealed class Flow
    {
        public uint Next;          // sequence number of the next byte wanted
        public bool Synced;
        /// <summary>
        /// Sequence numbers are ordered by signed difference, so order still holds after a wrap:
        /// 0xFFFFFFF0 sorts before 0x00000010.
        /// </summary>
        public readonly SortedDictionary<uint, byte[]> Pending = new(Comparer<uint>.Create((a, b) => ((int)(a - b)).CompareTo(0)));
        /// <summary>
        /// Bytes held beyond a gap are capped at 512 KiB per flow; a segment arriving past the cap
        /// is dropped and later counted as skipped.
        /// </summary>
        public int PendingBytes;
        public DateTime GapSince;  // when we started waiting for the missing bytes
        public DateTime LastSeen;
        public string Peer = "";
    }
    private readonly Dictionary<string, Flow> _flows = new();

    public TcpReassembler(Filter filter, Sink sink)
    {
        _filter = filter;
        _sink = sink;
    }

    public void OnIpPacket(ReadOnlySpan<byte> p, DateTime now)
    {
        Packets++;
        // Only IPv4 is parsed; the version is the high nibble of the first byte.
        if (p.Length < 20 || (p[0] >> 4) != 4) return;
        int ihl = (p[0] & 0x0F) * 4;
        int total = (p[2] << 8) | p[3];
        // A total length smaller than the buffer trims link padding, for example a 46-byte minimum
        // frame that carries a 40-byte packet. It is trimmed first, so the header sizes are checked
        // against what is left.
        if (total > 0 && total < p.Length) p = p[..total];
        if (p.Length < ihl + 20 || p[9] != 6 || ihl < 20) return; // not TCP

        // fragmented packets are not kept: this tap is for a LIS talking
        // to an analyzer directly, which does not fragment
        int fragOff = ((p[6] & 0x1F) << 8) | p[7];
        // A set offset or more-fragments bit (0x20 in byte 6) means a fragment; dropping both
        // keeps partial TCP headers out.
        if (fragOff != 0 || (p[6] & 0x20) != 0) return;

        var src = new IPAddress(p.Slice(12, 4));
        var dst = new IPAddress(p.Slice(16, 4));
        var tcp = p[ihl..];
        int sport = (tcp[0] << 8) | tcp[1];
        int dport = (tcp[2] << 8) | tcp[3];
        if (!_filter(src, sport, dst, dport)) return;
        Matched++;

        uint seq = ((uint)tcp[4] << 24) | ((uint)tcp[5] << 16) | ((uint)tcp[6] << 8) | tcp[7];
        int dataOff = (tcp[12] >> 4) * 4;
        byte flags = tcp[13];
        bool syn = (flags & 0x02) != 0, fin = (flags & 0x01) != 0, rst = (flags & 0x04) != 0;
        if (dataOff < 20 || tcp.Length < dataOff) return;
        var payload = tcp[dataOff..];

        // The key is directional, so each side of a connection is a separate stream.
        string key = $"{src}:{sport}>{dst}:{dport}";
        if (!_flows.TryGetValue(key, out var f))
        {
            f = new Flow { Peer = $"{src}:{sport}" };
            _flows[key] = f;
        }
        f.LastSeen = now;

        // A capture started after the handshake syncs on the first
        // segment it sees.
        if (syn) { f.Next = seq + 1; f.Synced = true; f.Pending.Clear(); f.PendingBytes = 0; f.GapSince = default; return; }
        if (!f.Synced) { f.Next = seq; f.Synced = true; }

        if (payload.Length > 0) Accept(key, f, seq, payload.ToArray(), now);
        if (fin || rst)
        {
            Drain(key, f, force: true);
            _sink(key, f.Peer, ReadOnlySpan<byte>.Empty, true);
            _flows.Remove(key);
        }
    }

    private void Accept(string key, Flow f, uint seq, byte[] data, DateTime now)
    {
        // overlap with what is already delivered (a retransmit)
        int diff = unchecked((int)(seq - f.Next));
        // Example: Next = 1000, seq = 900, 100 bytes; diff + length = 0, so all of it was
        // delivered already.
        if (diff + data.Length <= 0) { Retransmitted++; return; }
        if (diff < 0)
        {
            // A partial overlap keeps only the new tail: seq 950 with 100 bytes gives 50 bytes
            // from 1000.
            data = data[-diff..];
            seq = f.Next;
            diff = 0;
        }
        if (diff > 0)
        {
            // lies beyond a gap; wait for what is missing only to a
            // limit, never indefinitely
            if (!f.Pending.ContainsKey(seq) && f.PendingBytes < 512 * 1024)
            {
                f.Pending[seq] = data;
                f.PendingBytes += data.Length;
                if (f.GapSince == default) f.GapSince = now;
            }
            return;
        }
        _sink(key, f.Peer, data, false);
        f.Next = seq + (uint)data.Length;
        Drain(key, f);
    }

    private void Drain(string key, Flow f, bool force = false)
    {
        while (f.Pending.Count > 0)
        {
            var first = f.Pending.First();
            int diff = unchecked((int)(first.Key - f.Next));
            // Without force, only segments that now touch or overlap Next are delivered; with
            // force, gaps are jumped.
            if (diff > 0 && !force) break;
            f.Pending.Remove(first.Key);
            f.PendingBytes -= first.Value.Length;
            byte[] d = first.Value;
            if (diff > 0)
            {
                // the missing part goes unread rather than holding the
                // rest of the stream back: a framed message can still be
                // completed by the next frame marker, a lost byte cannot
                Skipped += diff;
                f.Next = first.Key;
            }
            // Held segments can overlap what was just delivered; the overlap is cut and fully
            // covered ones are dropped.
            if (unchecked((int)(first.Key - f.Next)) < 0)
            {
                int ov = unchecked((int)(f.Next - first.Key));
                if (ov >= d.Length) continue;
                d = d[ov..];
            }
            _sink(key, f.Peer, d, false);
            f.Next += (uint)d.Length;
        }
        if (f.Pending.Count == 0) f.GapSince = default;
    }

    /// <summary>
    /// Called from the worker's periodic loop: gives up on a missing
    /// piece of a stream after a fixed time, and closes off streams that
    /// have not been heard from for a long time.
    /// </summary>
    public void Tick(DateTime now)
    {
        foreach (var (key, f) in _flows.ToArray())
        {
            // A gap is waited on for at most 5 s before the held bytes after it are delivered.
            if (f.Pending.Count > 0 && f.GapSince != default && now - f.GapSince > TimeSpan.FromSeconds(5))
                Drain(key, f, force: true);
            // A flow silent for 10 min is closed like a FIN, so its framer is flushed and removed.
            if (now - f.LastSeen > TimeSpan.FromMinutes(10))
            {
                _sink(key, f.Peer, ReadOnlySpan<byte>.Empty, true);
                _flows.Remove(key);
            }
        }
    }

    public delegate bool Filter(IPAddress src, int sport, IPAddress dst, int dport);
    public delegate void Sink(string flow, string peer, ReadOnlySpan<byte> data, bool closed);
}
