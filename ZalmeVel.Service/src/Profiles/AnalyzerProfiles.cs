/*
 * Holds a fixed table of analyzer profiles and works out which one fits a connection. SenderOf
 * pulls the analyzer's self-reported name from the first line of an HL7 or ASTM message. Match
 * tries that name against each profile's sender pattern. Only when nothing matches, or no name is
 * given, does it try installed program names against the program patterns. The first hit becomes a
 * ProfileMatch carrying a confidence level, the evidence text, the combined QC rule, and the
 * profile's setup notes and limitations.
 */
using System.Text.RegularExpressions;

namespace ZalmeVel.Service.Profiles;

/// <summary>
/// Built-in analyzer-model profiles. Each one teaches the agent what a given analyzer needs on its side:
/// which way to talk (TCP client / TCP server / serial), which protocol to expect, how it tells QC data
/// apart from patient data, and what QC rule to use when the protocol does not say.
///
/// Recognition first reads what the analyzer names ITSELF in its own messages: HL7 MSH-3 ("BC-5130",
/// "BS-480", "CL-900i"), the ASTM header field 5/7 ("XN-550 ^00-14", "EM200^2.0", "Snibe Maglumi 800").
/// Only when that is missing does it fall back to the analyzer software registered on the PC,
/// matched against the program's own name or vendor (e.g. "Sysmex XN-Sys").
/// </summary>
public static class AnalyzerProfiles
{
    public const string LibraryVersion = "2026.11.1";

    /// <summary>Matched profile, or null when nothing matches.</summary>
    public static ProfileMatch? Match(string? sender, IEnumerable<string>? programs = null)
    {
        // A null, empty or whitespace sender skips the name pass and goes straight to the program
        // pass.
        if (!string.IsNullOrWhiteSpace(sender))
        {
            // Profiles are tried in array order and the first whose sender pattern matches wins.
            // An ambiguous name is therefore claimed by whichever profile is listed earlier.
            foreach (var p in All)
            {
                // Matching ignores case, and every sender pattern is anchored with ^, so it must
                // fit the start of the name. "BC-5130" fits ^BC-?\d{4}, and "EM200" fits the EM
                // ?\d{3} branch of its pattern.
                if (Regex.IsMatch(sender, p.SenderPattern, RegexOptions.IgnoreCase))
                    return ToMatch(p, "high", "analyzer name in its messages: " + sender);
            }
        }
        // Programs are consulted only when the name pass found nothing, and a null list behaves as
        // empty. Programs form the outer loop, so the first program in the caller's order that
        // fits any profile decides. The first profile in the table does not.
        foreach (var program in programs ?? Array.Empty<string>())
        {
            foreach (var p in All)
            {
                // Profiles without a program pattern are skipped. These patterns are unanchored
                // searches, so "Sysmex XN-Sys" matches through "sysmex" anywhere in the string.
                if (p.ProgramPattern != null && Regex.IsMatch(program, p.ProgramPattern, RegexOptions.IgnoreCase))
                    return ToMatch(p, "medium", "analyzer software on this PC: " + program);
            }
        }
        // Null is returned only when neither pass matched any profile.
        return null;
    }

    /// <summary>Sender name out of a received HL7 (MSH-3/MSH-4) or ASTM (header) message.</summary>
    public static string? SenderOf(string protocol, string msg)
    {
        // Any exception while picking the line apart is swallowed, and the method then returns
        // null instead of throwing.
        try
        {
            // Leading MLLP start bytes (0x0B), STX and line breaks are stripped, and only the text
            // before the first CR or LF is examined; later segments are never looked at.
            var first = msg.TrimStart('\x0B', '\x02', '\r', '\n').Split('\r', '\n')[0];
            // A single digit directly before "H|" is the ASTM frame number, so "1H|\^&|||…"
            // becomes "H|\^&|||…". The lookahead leaves the H itself in place.
            first = Regex.Replace(first, @"^\d(?=H\|)", ""); // ASTM sequence-number prefix
            // The prefix check is case-sensitive, so only an uppercase MSH segment is read as HL7.
            if (first.StartsWith("MSH"))
            {
                // HL7 declares its field separator in the character right after MSH, so the code
                // reads it from index 3 rather than assuming "|". Splitting "MSH|^~\&|BC-5130|Lab"
                // gives index 2 = "BC-5130". That is MSH-3, because the separator itself counts as
                // MSH-1.
                var f = first.Split(first.Length > 3 ? first[3] : '|');
                // Only the first ^ component is kept and trimmed; a segment with fewer than three
                // parts yields null.
                return f.Length > 2 ? f[2].Split('^')[0].Trim() : null;
            }
            // ASTM headers are split on a fixed "|". The record type H is index 0 and the
            // delimiter set is index 1.
            if (first.StartsWith("H|"))
            {
                var f = first.Split('|');
                // Index 4 is the sender name field. For "H|\^&|||XN-550^00-14^^^^AB123" it holds
                // "XN-550^00-14^^^^AB123", and only "XN-550" is returned. A header with five or
                // fewer fields yields null.
                return f.Length > 4 ? f[4].Split('^')[0].Trim() : null;
            }
        }
        catch
        {
        }
        // Reached for any first line that is neither MSH nor an H record, including empty input,
        // and after a swallowed exception.
        return null;
    }

    /// <summary>
    /// QcRule and QcRuleValue are folded into one string. "sample_id_prefix" with "QC" becomes
    /// "sample_id_prefix:QC", while "analyzer_flag" with a null value stays unchanged.
    /// </summary>
    private static ProfileMatch ToMatch(AnalyzerProfile p, string conf, string ev) =>
        new(
            p.Id,
            p.Name,
            conf,
            ev,
            p.QcRule + (p.QcRuleValue == null ? "" : ":" + p.QcRuleValue),
            p.AnalyzerSettings,
            p.Limitations);

    /// <summary>
    /// Order matters, because Match returns the first profile that fits in both passes. Each entry
    /// pairs recognition patterns with a QC rule: analyzer_flag where the protocol itself marks
    /// controls, or sample_id_prefix plus a prefix where controls are known only by their sample
    /// id. Entries also hold a typical port, optional serial settings, setup notes, limitations,
    /// and one QC and one patient example message. Every SampleQc first line, run through SenderOf,
    /// yields a name that its own SenderPattern accepts; for example "ARCHITECT^8.1" gives
    /// "ARCHITECT".
    /// </summary>
    public static readonly AnalyzerProfile[] All =
    {
        // ------------------------------------------------------------- Mindray haematology: HL7 v2
        new(
            Id: "mindray-bc-hl7", Name: "Mindray BC-5000 / BC-5130 / BC-6000 haematology",
            Maker: "Mindray", Protocol: "HL7v2", Link: "TCP (MLLP), analyzer connects to the LIS",
            SenderPattern: @"^BC-?\d{4}",
            ProgramPattern: @"(bc-?5\d{3}|bc-?6\d{3}|mindray.*lis)",
            QcRule: "analyzer_flag", QcRuleValue: null, TypicalPort: 5100,
            Serial: null,
            AnalyzerSettings: new[]
            {
                "Setup → LIS: HL7, host IP = LIS PC, port as in the LIS",
                "Send QC results to LIS: ON",
                "Send STX ping may be left on (the agent ignores it)",
            },
            Limitations: new[]
            {
                "QC results are sent only when 'Transmit QC' is enabled on the analyzer",
            },
            SampleQc: "MSH|^~\\&|BC-5130|Lab|LIS||20261101093000||ORU^R01|11|Q|2.3.1\r" +
                       "PID|1\r" +
                       "OBR|1||QC-L2|00001^Automated Count^99MRC\r" +
                       "OBX|1|NM|6690-2^WBC^LN||7.12|10*3/uL|||||F\r",
            SamplePatient: "MSH|^~\\&|BC-5130|Lab|LIS||20261101093000||ORU^R01|12|P|2.3.1\r" +
                           "PID|1||P1022||KUMAR^ASHA\r" +
                           "OBR|1||P1022|00001^Automated Count^99MRC\r" +
                           "OBX|1|NM|6690-2^WBC^LN||9.80|10*3/uL|||||F\r"),

        // ------------------------------------------------------------- Mindray chemistry: HL7 v2
        new(
            Id: "mindray-bs-hl7", Name: "Mindray BS-200 / BS-240 / BS-480 / BS-800 chemistry",
            Maker: "Mindray", Protocol: "HL7v2", Link: "TCP (MLLP)",
            SenderPattern: @"^BS-?\d{3}",
            ProgramPattern: @"(bs-?\d{3}|mindray.*chem)",
            QcRule: "analyzer_flag", QcRuleValue: null, TypicalPort: 5600,
            Serial: null,
            AnalyzerSettings: new[]
            {
                "Communication → LIS: HL7, auto-send results ON",
                "QC → transmit QC results ON (sent with MSH-16 = 2)",
            },
            Limitations: new[]
            {
                "Calibration results (MSH-16 = 1) are not QC and are not sent",
            },
            SampleQc: "MSH|^~\\&|BS-480|Lab|LIS||20261101||ORU^R01|5|P|2.3.1||||2\r" +
                       "PID|1\r" +
                       "OBR|1||1|GLU|||||||||||||H|||||98.2\r",
            SamplePatient: "MSH|^~\\&|BS-480|Lab|LIS||20261101||ORU^R01|6|P|2.3.1||||0\r" +
                           "PID|1||P55||DEVI^SITA\r" +
                           "OBR|1||P55|GLU\r" +
                           "OBX|1|NM|GLU||143|mg/dL|||||F\r"),

        // ------------------------------------------------------------- Mindray immunoassay: HL7 v2
        new(
            Id: "mindray-cl-hl7", Name: "Mindray CL-900i / CL-1000i immunoassay",
            Maker: "Mindray", Protocol: "HL7v2", Link: "TCP (MLLP)",
            SenderPattern: @"^CL-?\d{3,4}",
            ProgramPattern: @"(cl-?\d{3,4}i?)",
            QcRule: "analyzer_flag", QcRuleValue: null, TypicalPort: 5700,
            Serial: null,
            AnalyzerSettings: new[] { "LIS settings: HL7, transmit QC ON" },
            Limitations: Array.Empty<string>(),
            SampleQc: "MSH|^~\\&|CL-900i|Lab|LIS||20261101||ORU^R01|9|P|2.3.1||||2\r" +
                       "PID|1\r" +
                       "OBR|1||2|TSH|||||||||||||M|||||4.1\r",
            SamplePatient: "MSH|^~\\&|CL-900i|Lab|LIS||20261101||ORU^R01|10|P|2.3.1||||0\r" +
                           "PID|1||P88||RAO^MEENA\r" +
                           "OBR|1||P88|TSH\r" +
                           "OBX|1|NM|TSH||2.4|uIU/mL|||||F\r"),

        // ------------------------------------------------------------- Erba / Transasia chemistry
        new(
            Id: "erba-em-astm", Name: "Erba EM 200 / EM 360 / Transasia XL chemistry",
            Maker: "Erba Mannheim / Transasia", Protocol: "ASTM", Link: "Serial or TCP, analyzer is the client",
            SenderPattern: @"^(EM ?\d{3}|XL[- ]?\d{3,4}|ERBA)",
            ProgramPattern: @"(em-?200|em-?360|erba|transasia|xl-?\d{3,4})",
            QcRule: "analyzer_flag", QcRuleValue: null, TypicalPort: 6000,
            Serial: "9600 8-N-1",
            AnalyzerSettings: new[] { "Host settings: ASTM, bidirectional, send QC results ON (QC samples are marked with O-13 = Q)" },
            Limitations: new[] { "QC run with a patient-style sample ID is not marked as QC: map it in Control Mapping" },
            SampleQc: "H|\\^&|||EM200^2.0|||||LIS||P|E1394-97|20261101093000\r" +
                       "P|1||||\r" +
                       "O|1|NORM^01||^^^GLU|R|20261101093000|||||N|Q||||||||||||O\r" +
                       "R|1|^^^GLU|98.4|mg/dl|85-115|N||F||20261101093000|20261101093000|EM200\r" +
                       "L|1|N\r",
            SamplePatient: "H|\\^&|||EM200^2.0|||||LIS||P|E1394-97|20261101093000\r" +
                           "P|1||P77||SHARMA^RAJ\r" +
                           "O|1|S1021^01||^^^GLU|R|20261101093000|||||N|||||||||||||O\r" +
                           "R|1|^^^GLU|143|mg/dl|70-110|H||F\r" +
                           "L|1|N\r"),

        // ------------------------------------------------------------- Sysmex haematology
        new(
            Id: "sysmex-xn-astm", Name: "Sysmex XN / XS / XP haematology",
            Maker: "Sysmex", Protocol: "ASTM", Link: "TCP or serial",
            SenderPattern: @"^(XN|XS|XP|XT|KX)-?\d",
            ProgramPattern: @"(sysmex|xn-?\d{2,4}|ips|ws-)",
            // Control samples are transmitted with a sample ID starting with "QC" — a convention of this
            // analyzer family, not a universal rule; override it in Control Mapping when your site's QC
            // IDs differ, or map them explicitly if they are plain patient-style IDs.
            QcRule: "sample_id_prefix", QcRuleValue: "QC", TypicalPort: 6001,
            Serial: "9600 8-N-1",
            AnalyzerSettings: new[]
            {
                "Host output: ASTM, output QC data ON; QC files are named QC-… by the analyzer",
            },
            Limitations: new[]
            {
                "QC is recognised by the QC- sample id the analyzer gives control files",
            },
            SampleQc: "H|\\^&|||XN-550^00-14^^^^AB123||||||||E1394-97\r" +
                       "P|1\r" +
                       "O|1||^^QC-L1  ^B|^^^^WBC\\^^^^RBC|||||||N||||||||||||||F\r" +
                       "R|1|^^^^WBC^1|7.21|10*3/uL||N||||||20261101093000\r" +
                       "L|1|N\r",
            SamplePatient: "H|\\^&|||XN-550^00-14^^^^AB123||||||||E1394-97\r" +
                           "P|1|||||BHAT^ANIL\r" +
                           "O|1||^^S00045^B|^^^^WBC|||||||N||||||||||||||F\r" +
                           "R|1|^^^^WBC^1|11.4|10*3/uL||H||||||20261101093000\r" +
                           "L|1|N\r"),

        // ------------------------------------------------------------- BioSystems chemistry
        new(
            Id: "biosystems-ba-astm", Name: "BioSystems BA200 / BA400 chemistry",
            Maker: "BioSystems", Protocol: "ASTM", Link: "TCP, LIS export",
            SenderPattern: @"^BA\d{3}",
            ProgramPattern: @"(biosystems|ba-?200|ba-?400)",
            QcRule: "analyzer_flag", QcRuleValue: null, TypicalPort: 6002,
            Serial: null,
            AnalyzerSettings: new[]
            {
                "LIS: ASTM, send controls ON (control id, expiry and lot travel in O user fields)",
            },
            Limitations: Array.Empty<string>(),
            SampleQc: "H|\\^&|||BA400^1.0|||||||P|1\r" +
                       "P|1\r" +
                       "O|1|1||^^^GLU|||||||Q||||||||CTRL-N^20271231^LOT77\r" +
                       "R|1|^^^GLU|98.5|mg/dL||N||F\r" +
                       "L|1|N\r",
            SamplePatient: "H|\\^&|||BA400^1.0|||||||P|1\r" +
                           "P|1||P31||JAIN^RITU\r" +
                           "O|1|P31||^^^GLU|||||||N\r" +
                           "R|1|^^^GLU|160|mg/dL||H||F\r" +
                           "L|1|N\r"),

        // ------------------------------------------------------------- Roche cobas
        new(
            Id: "roche-cobas-astm", Name: "Roche cobas c111 / c311 / e411",
            Maker: "Roche", Protocol: "ASTM", Link: "Serial or TCP",
            SenderPattern: @"^(c111|c311|e411|cobas)",
            ProgramPattern: @"(cobas|roche)",
            QcRule: "analyzer_flag", QcRuleValue: null, TypicalPort: 6003,
            Serial: "9600 8-N-1",
            AnalyzerSettings: new[]
            {
                "Host: ASTM, transmit QC results ON (QC orders carry action code Q)",
            },
            Limitations: Array.Empty<string>(),
            SampleQc: "H|\\^&|||c311^1|||||host|RSUPL^BATCH|P|1\r" +
                       "P|1\r" +
                       "O|1|PreciControl N||^^^717^1|R||||||Q\r" +
                       "R|1|^^^717/1/not|5.1|mmol/L||N||F\r" +
                       "L|1|N\r",
            SamplePatient: "H|\\^&|||c311^1|||||host|RSUPL^BATCH|P|1\r" +
                           "P|1||P900||NAIR^LATA\r" +
                           "O|1|S9001||^^^717^1|R||||||N\r" +
                           "R|1|^^^717/1/not|7.9|mmol/L||H||F\r" +
                           "L|1|N\r"),

        // ------------------------------------------------------------- Snibe Maglumi
        new(
            Id: "snibe-maglumi-astm", Name: "Snibe Maglumi immunoassay",
            Maker: "Snibe", Protocol: "ASTM", Link: "TCP",
            SenderPattern: @"^(MAGLUMI|Maglumi)",
            ProgramPattern: @"(maglumi|snibe)",
            QcRule: "sample_id_prefix", QcRuleValue: "QC", TypicalPort: 6004,
            Serial: null,
            AnalyzerSettings: new[]
            {
                "LIS: ASTM; give controls sample ids starting with QC (or map them in Control Mapping)",
            },
            Limitations: new[]
            {
                "The analyzer does not flag controls itself: they are recognised by sample id",
            },
            SampleQc: "H|\\^&||PSWD|Maglumi 800|||||Lis||P|E1394-97|20261101\r" +
                       "P|1\r" +
                       "O|1|QC-TSH-L1||^^^TSH\r" +
                       "R|1|^^^TSH|1.92|uIU/mL||N||F\r" +
                       "L|1|N\r",
            SamplePatient: "H|\\^&||PSWD|Maglumi 800|||||Lis||P|E1394-97|20261101\r" +
                           "P|1||P5||KAUR^NEHA\r" +
                           "O|1|S5||^^^TSH\r" +
                           "R|1|^^^TSH|6.1|uIU/mL||H||F\r" +
                           "L|1|N\r"),

        // ------------------------------------------------------------- Abbott Architect / Alinity
        new(
            Id: "abbott-architect-astm", Name: "Abbott Architect ci / i1000",
            Maker: "Abbott", Protocol: "ASTM", Link: "Serial or TCP",
            SenderPattern: @"^(ARCHITECT|i1000|ci\d{4})",
            ProgramPattern: @"(architect|abbott)",
            QcRule: "analyzer_flag", QcRuleValue: null, TypicalPort: 6005,
            Serial: "9600 8-N-1",
            AnalyzerSettings: new[]
            {
                "Host interface: ASTM, transmit QC results ON (QC orders action code Q)",
            },
            Limitations: Array.Empty<string>(),
            SampleQc: "H|\\^&|||ARCHITECT^8.1|||||||P|1\r" +
                       "P|1\r" +
                       "O|1|CONTROL L||^^^160^TSH^UNDILUTED^P|||||||Q\r" +
                       "R|1|^^^160^TSH^UNDILUTED^P^^F|1.1|uIU/mL||N||F\r" +
                       "L|1\r",
            SamplePatient: "H|\\^&|||ARCHITECT^8.1|||||||P|1\r" +
                           "P|1||P71||PAUL^ANU\r" +
                           "O|1|S71||^^^160^TSH^UNDILUTED^P|||||||N\r" +
                           "R|1|^^^160^TSH^UNDILUTED^P^^F|9.2|uIU/mL||H||F\r" +
                           "L|1\r"),

        // ------------------------------------------------------------- Horiba Yumizen / Pentra
        new(
            Id: "horiba-yumizen-astm", Name: "Horiba Yumizen / Pentra haematology",
            Maker: "Horiba", Protocol: "ASTM", Link: "Serial or TCP",
            SenderPattern: @"^(YUMIZEN|PENTRA|H\d{3})",
            ProgramPattern: @"(horiba|yumizen|pentra|abx)",
            QcRule: "sample_id_prefix", QcRuleValue: "QC", TypicalPort: 6006,
            Serial: "9600 8-N-1",
            AnalyzerSettings: new[]
            {
                "Host: ASTM, send control results ON; controls use QC… / CTRL… sample ids",
            },
            Limitations: Array.Empty<string>(),
            SampleQc: "H|\\^&|||YUMIZEN H500|||||||P|1\r" +
                       "P|1\r" +
                       "O|1|CTRL-N||^^^WBC\r" +
                       "R|1|^^^WBC|7.0|10*3/uL||N||F\r" +
                       "L|1|N\r",
            SamplePatient: "H|\\^&|||YUMIZEN H500|||||||P|1\r" +
                           "P|1||P12||GUPTA^AJAY\r" +
                           "O|1|S12||^^^WBC\r" +
                           "R|1|^^^WBC|12.3|10*3/uL||H||F\r" +
                           "L|1|N\r"),
    };
}
