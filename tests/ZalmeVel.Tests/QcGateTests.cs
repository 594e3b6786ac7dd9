using ZalmeVel.Service;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Tests;

// A gate that cannot separate QC from patient data quarantines into the data folder.
[Collection(DataFolderCollection.Name)]
public sealed class QcGateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so counters and the quarantine folder start empty
    /// every time.
    /// </summary>
    readonly TempDataDir _dir = new();
    readonly ListenerDiag _d = new() { ConnectionId = 5 };
    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// With the sample_id_prefix rule, QC01 counts as QC and S1001 does not.
    /// </summary>
    static readonly TapConfig Cfg = TapConfig.From(new AgentConnection(5, "bench", "", "ASTM", "TCP", null, null, null,
        5201, null, null, true, false, false, null, """{"qc_rule":{"type":"sample_id_prefix","value":"QC"}}"""));

    const string Astm = "astm_e1394";
    const string H = "H|\\^&|||Analyzer|||||||P|1\r";
    /// <summary>
    /// S1001, PAT9, Doe and the result 5.1 are the patient values that must never appear in a sent
    /// payload.
    /// </summary>
    const string Patient = "P|1||PAT9||Doe^Jane\rO|1|S1001||^^^GLU\rR|1|^^^GLU|5.1|mmol/L\r";
    /// <summary>
    /// Result 5.2 tells the control result apart from the patient's 5.1.
    /// </summary>
    const string Control = "P|2\rO|1|QC01||^^^GLU\rR|1|^^^GLU|5.2|mmol/L\r";

    QcGate.Decision Decide(string proto, string msg) => QcGate.Decide(Cfg, proto, msg, _d);

    (long qc, long local, long split, long quarantined) Counters() => (_d.QcForwarded, _d.NonQcSkipped, _d.MixedSplit, _d.Quarantined);

    [Fact]
    public void Qc_message_is_sent_as_it_came()
    {
        var msg = H + Control + "L|1|N\r";
        var dec = Decide(Astm, msg);
        Assert.True(dec.Send);
        Assert.Equal(msg, dec.Payload);
        Assert.Equal((1L, 0L, 0L, 0L), Counters());
    }

    [Fact]
    public void Patient_message_stays_on_this_pc()
    {
        var dec = Decide(Astm, H + Patient + "L|1|N\r");
        Assert.False(dec.Send);
        Assert.Null(dec.Payload);
        Assert.Equal((0L, 1L, 0L, 0L), Counters());
    }

    // The QC part leaves; the patient group (sample S1001, patient PAT9 Doe) does not.
    [Theory]
    [InlineData(Astm, H + Patient + Control + "L|1|N\r")]
    [InlineData("hl7v2", "MSH|^~\\&|Analyzer|LAB|||20260618||ORU^R01|1|P|2.5\rPID|1||PAT9||Doe^Jane\rOBR|1||S1001|GLU\r" +
        "OBX|1|NM|GLU||5.1|mmol/L\rPID|2||QC01\rOBR|1||QC01|GLU\rOBX|1|NM|GLU||5.2|mmol/L\r")]
    public void Mixed_message_sends_only_its_qc_part(string proto, string msg)
    {
        var dec = Decide(proto, msg);
        Assert.True(dec.Send);
        Assert.Contains("QC01", dec.Payload);
        Assert.Contains("5.2", dec.Payload);
        foreach (var phi in new[] { "S1001", "PAT9", "Doe", "5.1" }) Assert.DoesNotContain(phi, dec.Payload);
        // A split counts as one QC forward plus one mixed split, and not as a skip.
        Assert.Equal((1L, 0L, 1L, 0L), Counters());
    }

    // A spreadsheet cannot be filtered on this PC, so in qc-only mode it does not leave it.
    [Fact]
    public void Spreadsheet_export_is_not_sent_in_qc_only_mode()
    {
        // The bytes are not a real workbook. They only carry patient text that must not leave.
        var xlsx = Convert.ToBase64String("PK patient name Doe"u8.ToArray());
        var dec = QcGate.DecideFile(Cfg, xlsx, "base64", _d, "export.xlsx");
        Assert.False(dec.Send);
        Assert.Null(dec.Payload);
    }

    // A patient result outside any order cannot be placed, so the whole message is held back.
    [Fact]
    public void Message_that_cannot_be_split_is_quarantined_not_sent()
    {
        // The patient result comes directly after its P record, before any O record.
        var msg = H + "P|1||PAT9||Doe^Jane\rR|1|^^^GLU|5.1|mmol/L\r" + Control + "L|1|N\r";
        var dec = Decide(Astm, msg);
        Assert.False(dec.Send);
        Assert.StartsWith("quarantined", dec.Why);
        // Quarantine counts only as quarantined, neither as sent nor as skipped.
        Assert.Equal((0L, 0L, 0L, 1L), Counters());
        Assert.NotNull(_d.LastError);
        // The quarantine file keeps the whole message, patient data included, inside the temp data
        // folder.
        var file = Assert.Single(Directory.GetFiles(AgentPaths.Quarantine, "*.json"));
        Assert.Contains("PAT9", File.ReadAllText(file));
    }
}
