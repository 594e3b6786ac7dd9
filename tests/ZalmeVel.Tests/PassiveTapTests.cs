using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZalmeVel.Service;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Tests;

/// <summary>J10: packets the raw socket would copy, fed to the worker's reassembler, reach TapFramer and QcGate.</summary>
[Collection(DataFolderCollection.Name)]
public class PassiveTapTests
{
    [Fact]
    public async Task Packets_out_of_order_become_one_message_and_only_qc_is_spooled()
    {
        using var dir = new TempDataDir();
        var diag = new AgentDiagnostics();
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var fwd = new RawForwarder(new TokenStore(), http, diag, NullLogger<RawForwarder>.Instance);
        var conn = new AgentConnection(7, "Tap", "generic", "ASTM", "TCP", null, null, null, 5000, null, null,
            true, false, false, null, """{"pipeline":"raw","proxy_mode":"passive","passive_local_port":5000,"qc_rule":{"type":"sample_id_prefix","value":"QC"}}""");
        var worker = new PassiveTapWorker(TapConfig.From(conn), fwd, diag, NullLogger.Instance);
        var tcp = (TcpReassembler)typeof(PassiveTapWorker).GetField("_tcp", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(worker)!;

        byte[] stream = [.. Astm("QC1"), .. Astm("PAT42")];
        const uint isn = 1000;
        var now = DateTime.UtcNow;
        // After the handshake the second half arrives first: it waits until the gap before it is filled.
        int cut = stream.Length / 2;
        tcp.OnIpPacket(Packet(isn - 1, [], 0x02), now);   // SYN
        tcp.OnIpPacket(Packet(isn + (uint)cut, stream[cut..], 0x18), now);
        tcp.OnIpPacket(Packet(isn, stream[..cut], 0x18), now);
        // A packet whose total length leaves no room for its TCP header is dropped, not read past its end.
        var cutShort = Packet(isn + (uint)stream.Length, [], 0x18);
        cutShort[3] = 30;
        tcp.OnIpPacket(cutShort, now);
        tcp.OnIpPacket(Packet(isn + (uint)stream.Length, [], 0x11), now);   // FIN

        var spooled = Directory.GetFiles(Path.Combine(AgentPaths.BaseDir, "spool"), "*.json").Select(File.ReadAllText).ToArray();
        var d = diag.For(7, "Tap");
        Assert.Equal(2, Interlocked.Read(ref d.MessagesSeen));
        Assert.Equal(1, Interlocked.Read(ref d.QcForwarded));
        Assert.Equal(1, Interlocked.Read(ref d.NonQcSkipped));
        var one = Assert.Single(spooled);
        Assert.Contains("QC1", one);
        Assert.DoesNotContain("PAT42", one);
        Assert.Equal("10.0.0.9:4100", d.AnalyzerPeer);
        await worker.DisposeAsync();
    }

    /// <summary>One ASTM transmission (ENQ, checksummed frames, EOT) for a glucose result on a sample.</summary>
    internal static byte[] Astm(string sample) =>
        AstmFrames(new[] { @"H|\^&|||ANALYZER", "P|1", $"O|1|{sample}||^^^GLU", "R|1|^^^GLU|5.2|mmol/L", "L|1|N" }.Select(r => r + "\r\x03").ToArray());

    /// <summary>One ASTM transmission of the given frame texts, each ending in ETX or ETB.</summary>
    internal static byte[] AstmFrames(params string[] texts)
    {
        var sb = new StringBuilder("\x05");
        for (int i = 0; i < texts.Length; i++)
        {
            var body = $"{(i + 1) % 8}{texts[i]}";
            var sum = body.Sum(c => (int)c) & 0xFF;
            sb.Append('\x02').Append(body).Append(sum.ToString("X2")).Append("\r\n");
        }
        return Encoding.ASCII.GetBytes(sb.Append('\x04').ToString());
    }

    /// <summary>An IPv4/TCP packet from the analyzer 10.0.0.9:4100 to the LIS port 5000 on 10.0.0.2.</summary>
    private static byte[] Packet(uint seq, byte[] payload, byte flags)
    {
        var p = new byte[40 + payload.Length];
        p[0] = 0x45; p[2] = (byte)(p.Length >> 8); p[3] = (byte)p.Length; p[8] = 64; p[9] = 6;
        IPAddress.Parse("10.0.0.9").GetAddressBytes().CopyTo(p, 12);
        IPAddress.Parse("10.0.0.2").GetAddressBytes().CopyTo(p, 16);
        p[20] = 4100 >> 8; p[21] = 4100 & 0xFF; p[22] = 5000 >> 8; p[23] = 5000 & 0xFF;
        p[24] = (byte)(seq >> 24); p[25] = (byte)(seq >> 16); p[26] = (byte)(seq >> 8); p[27] = (byte)seq;
        p[32] = 5 << 4; p[33] = flags;
        payload.CopyTo(p, 40);
        return p;
    }
}
