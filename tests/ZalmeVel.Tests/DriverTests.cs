using System.Globalization;
using ZalmeVel.Service.Drivers;

namespace ZalmeVel.Tests;

public class DriverTests
{
    static readonly DriverRegistry Registry = new(new GenericAstmDriver(), new SysmexXnDriver(), new RocheCobasDriver(),
        new AbbottArchitectDriver(), new MindrayBcDriver(), new TosohG8Driver());

    const string H = "H|\\^&|||Analyzer|||||||P|1\r";
    const string L = "L|1|N\r";
    static string R(string test, string value) => $"R|1|{test}|{value}|g/dL||N||F||||20260618101530\r";

    // Each family marks QC its own way: the generic one by action code Q (O-12), Sysmex by
    // XN-CHECK in the patient name, Roche by specimen type Q, Abbott by a CTRL sample id, Mindray
    // by a Z lot record, Tosoh by a QC sample id. The patient sample carries none of these.
    [Theory]
    [InlineData(null, "ALB", "^^^ALB",
        "P|1\rO|1|LOT7||^^^ALB|R||||||Q\r", "P|1\rO|1|S1001||^^^ALB|R||||||N\r")]
    [InlineData("sysmex-xn-1000", "WBC", "^^^WBC",
        "P|1||||XN-CHECK^L1\rO|1|QCL1||^^^WBC\r", "P|1||||Doe^Jane\rO|1|S1001||^^^WBC\r")]
    [InlineData("roche-cobas-c311", "GLU", "^^^GLU",
        "P|1\rO|1|PCCC1||^^^GLU|R||||||Q\r", "P|1\rO|1|S1001||^^^GLU|R||||||N\r")]
    [InlineData("abbott-architect-i2000sr", "160", "^^^160^TSH",
        "P|1\rO|1|CTRL01||^^^160\r", "P|1\rO|1|S1001||^^^160\r")]
    [InlineData("mindray-bc-5380", "HGB", "^^^HGB",
        "P|1\rO|1|7001||^^^HGB\rZ|1|LOT42|2\r", "P|1\rO|1|S1001||^^^HGB\r")]
    [InlineData("tosoh-g8", "HbA1c", "^^^HbA1c",
        "P|1\rO|1|QC-2||^^^HbA1c\r", "P|1\rO|1|S1001||^^^HbA1c\r")]
    public void Each_family_parses_a_qc_sample_as_QC_and_a_patient_sample_not(
        string? slug, string code, string testField, string qcHead, string patientHead)
    {
        var driver = Registry.Resolve(slug, "ASTM");
        var ctx = new AgentConnectionContext(7, slug ?? "", null, false);
        // A lab PC whose culture writes decimals with a comma must still read the analyzer's 4.5.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try { Check(driver, ctx, code, testField, qcHead, patientHead); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    // A patient after a QC sample in one payload is not QC; a failed calibration note is an error
    // event; a date-range answer is matched by the range as the query sent it.
    [Fact]
    public void Sysmex_decides_qc_per_patient_reports_a_failed_calibration_and_matches_its_range_query()
    {
        var driver = new SysmexXnDriver();
        var ctx = new AgentConnectionContext(7, "sysmex-xn-1000", null, false);
        var parsed = driver.Parse(H + "P|1||||XN-CHECK^L1\rO|1|QCL1||^^^WBC\r" + R("^^^WBC", "4.5")
            + "P|2||||Doe^Jane\rO|1|S1001||^^^WBC\r" + R("^^^WBC", "6.1") + "M|1|CALIBRATION^WBC^XN^FAIL\r" + L, ctx);
        Assert.Equal(["QC", "UNKNOWN", "CALIBRATION"], parsed.Select(m => m.MessageKind));
        Assert.Null(parsed[1].QcContext);
        Assert.Equal(("CAL_FAIL", "ERROR"), (parsed[2].EventContext!.EventType, parsed[2].EventContext!.Severity));

        var range = new FetchRequestPayload(1, "QC", "DATE_RANGE", "20260601,20260602");
        var query = driver.BuildHostQuery(range)!;
        Assert.Contains("^20260601..20260602|", query);
        Assert.True(driver.BuildResponseMatcher(range)("Q|1|^20260601..20260602||ALL"));
    }

    static void Check(IDriver driver, AgentConnectionContext ctx, string code, string testField, string qcHead, string patientHead)
    {
        var qc = Assert.Single(driver.Parse(H + qcHead + R(testField, "4.5") + L, ctx));
        Assert.Equal("QC", qc.MessageKind);
        Assert.Equal(code, qc.AnalyzerTestCode);
        Assert.Equal(4.5m, qc.ResultValue);
        Assert.Equal("g/dL", qc.ResultUnit);
        Assert.NotNull(qc.QcContext);
        Assert.Equal("ASTM", qc.Protocol);

        var patient = Assert.Single(driver.Parse(H + patientHead + R(testField, "6.1") + L, ctx));
        Assert.NotEqual("QC", patient.MessageKind);
        Assert.Equal("S1001", patient.SampleId);
        Assert.Equal(6.1m, patient.ResultValue);
        Assert.Null(patient.QcContext);
    }
}
