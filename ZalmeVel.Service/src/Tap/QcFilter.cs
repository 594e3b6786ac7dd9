using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// Classifies a whole transmission as QC (control) or patient result.
///
/// Rules:
/// - HL7 with MSH-16=1 is a calibration result and gets no verdict.
/// - HL7: a whole-message QC marker counts (MSH-16=2 / MSH-11 starting Q). Per specimen group, QC markers
///   in SPM/OBR and sample or patient ids starting with QC count. PID-3 counts only for groups that exist
///   (OBR/SPM/OBX present), so a bare PID doesn't dirty the transmission.
/// - Private frames (Dimension, AU, Mindray 8ID) are judged per frame.
/// - ASTM H-12=Q: whole transmission is QC.
/// - ASTM O records: sample id starts with QC/CTRL, O-12/O-13 = Q, O-16 names a control, or (Biosystems)
///   fields 18/19 carry content, which routine orders never do.
/// If any specimen group is a control the transmission is QC; the ids of the other groups are reported.
/// </summary>
public static class QcFilter
{
    public sealed record Verdict(bool IsResult, bool IsQc, string Outline,
        string[]? NonQcSampleIds = null); // informative: sample ids in non-QC groups of a mixed transmission

    // Compiled per-source custom pattern, set by Classify / ExtractQcOnly for the calling thread.
    [ThreadStatic] static Regex? _extra;
    [ThreadStatic] static string? _extraSrc;

    public static Verdict Classify(string protocol, string msg, string ruleType, string ruleValue, string? extraPattern = null)
    {
        // The pattern is stored per thread, so concurrent calls with different source patterns do
        // not see each other's regex.
        _extra = CompilePattern(extraPattern);
        return protocol switch
        {
            "hl7v2" => Hl7(msg, ruleType, ruleValue),
            "raw"   => Private(msg, ruleType, ruleValue),
            _       => Astm(msg, ruleType, ruleValue),
        };
    }

    static Regex? CompilePattern(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) { _extraSrc = null; return null; }
        // Reuses the compiled regex when the same pattern source comes again on this thread.
        if (_extraSrc == p && _extra != null) return _extra;
        // The 50 ms match timeout bounds a runaway custom pattern; a pattern that fails to compile
        // disables the custom match instead of failing the call.
        try { _extraSrc = p; return new(StripDelims(p), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)); }
        catch { _extraSrc = null; return null; }
    }

    // True if ANY of the given non-empty ids matches the per-source custom pattern.
    static bool ExtraMatch(params string?[] ids)
    {
        if (_extra == null) return false;
        foreach (var c in ids)
        {
            if (string.IsNullOrEmpty(c)) continue;
            // A match timeout on one id skips just that id; the others are still tested.
            try { if (_extra.IsMatch(c.Trim())) return true; } catch { /* per-operand guard */ }
        }
        return false;
    }

    // Dimension frame:
    //   R 0x1C F1 0x1C F2 0x1C F3 0x1C F4 ...
    //   field 3 = sample id, field 4 = record type (5..9 = QC), field 6 = priority (3 or 4 = QC).
    // AU: DB/DE = request, DQ = QC result.
    // Mindray 8ID: A/B/C records with the sample id at position 1.
    static Verdict Private(string msg, string ruleType, string rv)
    {
        // STX and ENQ framing and leading spaces are removed before the frame type is read from
        // the first characters.
        var m = msg.TrimStart('\x02', '\x05', ' ');
        if (m.Length > 2 && m[0] == 'R' && m[1] == (char)0x1C)
        {
            var f = m.Split((char)0x1C);
            string type = f.Length > 4 ? f[4] : "", prio = f.Length > 6 ? f[6] : "", sample = f.Length > 3 ? f[3] : "";
            // Field 2 is passed as the PID argument, so only the PID-3 rules see it.
            bool qc = type is "5" or "6" or "7" or "8" or "9" || prio is "3" or "4" || Rule(ruleType, rv, sample, sample, "", f.Length > 2 ? f[2] : "");
            return new(true, qc, $"Dimension R sample={sample} type={type} prio={prio}");
        }
        if (m.Length > 2 && m[0] == 'D' && !m.Contains('|'))
        {
            string t = m[..2];
            bool isRequest = t is "DB" or "DE"; // requests, not results
            // For AU, the 18 characters after the two-letter type are read as the sample id, only
            // if the frame is longer than 20.
            bool qc = t == "DQ" || (!isRequest && Rule(ruleType, rv, m.Length > 20 ? m.Substring(2, 18).Trim() : "", "", "", ""));
            // DB and DE requests are neither results nor QC.
            return new(!isRequest, !isRequest && qc, $"AU {t} len={m.Length}");
        }
        if (m.Length > 6 && m[0] is 'A' or 'B' or 'C' && !m.Contains('|'))
            return new(true, m[0] != 'A' || Rule(ruleType, rv, m.Length > 11 ? m.Substring(1, 10) : "", "", "", ""), $"Mindray 8ID record {m[0]} len={m.Length}");
        return new(false, false, "unknown private frame len=" + m.Length);
    }

    // HL7 v2: ORU and OUL are results.
    // MSH-16=1 calibration result. Whole message is QC: MSH-16=2 / MSH-11 starting Q.
    // PID-3 starting QC counts only when the group exists (SPM/OBR/OBX).
    static Verdict Hl7(string msg, string ruleType, string rv)
    {
        var lines = msg.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 || !lines[0].StartsWith("MSH")) return new(false, false, "HL7 without MSH");
        // HL7 declares its field separator as the fourth character of MSH; "|" is used only when
        // MSH is that short.
        char fs = lines[0].Length > 3 ? lines[0][3] : '|';
        // HL7 field addressing: after split, f[n] = field n; MSH gets the field separator back as MSH-1.
        string[] Split(string s)
        {
            var f = s.Split(fs);
            // Inserting the separator as field 1 makes MSH indices match HL7 numbering, so f[9] is
            // MSH-9 and f[16] is MSH-16.
            if (s.StartsWith("MSH")) { var l = f.ToList(); l.Insert(1, fs.ToString()); return l.ToArray(); }
            return f;
        }
        static string First(string v) => v.Split('^')[0];
        var msh = Split(lines[0]);
        string M(int n) => n < msh.Length ? msh[n] : "";
        string msgType = M(9), procId = First(M(11));
        string calib = First(M(16)).Trim();
        bool resultMsg = msgType.StartsWith("ORU") || msgType.StartsWith("OUL");
        bool senderQ = procId.StartsWith("Q", System.StringComparison.OrdinalIgnoreCase) || calib == "2";
        // Calibration results are neither results nor QC, checked before any group is examined.
        if (calib == "1") return new(false, false, "HL7 " + M(3) + " calibration result (MSH-16=1)");
        string pid3 = "";
        int obx = 0;
        bool anyQc = false;
        int groups = 0;
        // One specimen group = OBR/SPM ... OBX ...; sample id = OBR-3, else OBR-2, else SPM-2.
        string gSid = "", gObr3 = "", gObr4 = "", gPid = "";
        bool gSpmQ = false, open = false;
        var nonQc = new List<string>();
        void CloseGroup()
        {
            if (!open) return;
            groups++;
            // QC by SPM/OBR markers, OBR-4 containing QC, or a QC sample / patient id
            bool qcG = gSpmQ || gObr4.Contains("QC", StringComparison.OrdinalIgnoreCase) || SampleIdIsQc(gSid) || SampleIdIsQc(gPid) || ExtraMatch(gSid, gPid);
            if (qcG || Rule(ruleType, rv, gSid, gObr3, gObr4, gPid)) anyQc = true;
            else { string id = gSid != "" ? gSid : gPid; if (id != "") nonQc.Add(id); }
            // gPid is not reset so a following group without its own PID inherits the last patient
            // id.
            open = false; gSid = gObr3 = gObr4 = ""; gSpmQ = false;
        }

        var segs = new List<string>();
        foreach (var ln in lines)
        {
            string id = ln.Length >= 3 ? ln[..3] : ln;
            // Consecutive segments of the same type are listed once in the outline, e.g.
            // OBX,OBX,NTE gives OBX,NTE.
            if (segs.Count == 0 || segs[^1] != id) segs.Add(id);
            var f = Split(ln);
            string F(int n) => n < f.Length ? f[n] : "";
            // A PID seen inside an open group applies only from the next group on; the open group
            // keeps the patient id it started with.
            if (ln.StartsWith("PID")) { pid3 = First(F(3)); if (!open) gPid = pid3; continue; }
            // An OBR with OBR-20 filled without sub-components, no OBR-9 collection volume and
            // OBR-17 a single H, M or L is taken as a control level marker.
            if (ln.StartsWith("OBR")) { CloseGroup(); open = true; gPid = pid3; gObr3 = First(F(3)); gSid = gObr3 != "" ? gObr3 : First(F(2)); gObr4 = F(4); if (F(20).Trim() != "" && !F(20).Contains('&') && F(9).Trim() == "" && Regex.IsMatch(First(F(17)).Trim(), "^[HML]$", RegexOptions.IgnoreCase)) gSpmQ = true; continue; }
            if (ln.StartsWith("SPM"))
            {
                if (!open) { open = true; gPid = pid3; }
                if (First(F(11)).Equals("Q", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(F(4).Replace('^', ' '), @"^(Q|QC)\b|\bQC\b|\bCONTROL\b", RegexOptions.IgnoreCase)) gSpmQ = true;
                if (gSid == "") gSid = First(F(2));
            }
            // OBX with no open group opens one, so results without OBR or SPM are still judged as
            // a group.
            if (ln.StartsWith("OBX")) { obx++; if (!open) { open = true; gPid = pid3; } }
        }
        CloseGroup();
        // One control group makes the whole transmission QC.
        bool qc = senderQ || anyQc;
        string outline = $"HL7 {M(3)}/{M(4)} {msgType} MSH-11={procId} MSH-16={calib} groups={groups} OBX={obx} segs={string.Join(",", segs)}";
        // Non-QC sample ids are reported for every result, so a mixed transmission that is QC
        // still names its patient groups.
        return new(resultMsg, resultMsg && qc, outline, resultMsg ? nonQc.ToArray() : null);
    }

    // ASTM: H, P, O, R, C, M ... L. QC: H-12=Q, or per O record: sample id starts QC/CTRL, O-12/O-13 = Q,
    // O-16 names a control, or (Biosystems) fields 18/19 carry content. Only transmissions with R records are results.
    // Without any O record the transmission is judged as one sample by the source rule.
    static Verdict Astm(string msg, string ruleType, string rv)
    {
        var lines = msg.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(r => Regex.Replace(r, @"^[\x02]?\d(?=[A-Z]\|)", ""))
                .Where(r => r.Length > 1 && r[1] == '|').ToList();
        if (lines.Count == 0 || lines[0][0] != 'H') return new(false, false, "ASTM without H record");
        char fs = lines[0][1];
        string[] Fields(string s) => s.Split(fs);
        var h = Fields(lines[0]);
        string H(int n) => n < h.Length ? h[n] : "";
        string sys = H(4).Split('^')[0];
        bool bioSys = sys.StartsWith("BA", StringComparison.OrdinalIgnoreCase) || lines[0].Contains("BIOSYSTEMS", StringComparison.OrdinalIgnoreCase);
        int results = 0;
        // H-12 = Q: the analyser declares the whole transmission as QC.
        bool anyQc = H(11).StartsWith("Q");
        string o12 = "", o16 = "";
        bool userField = false;
        int orders = 0;
        string pid = "";
        var recs = new List<string>();
        var nonQc = new List<string>();
        foreach (var ln in lines)
        {
            string t = ln[..1];
            if (recs.Count == 0 || recs[^1] != t) recs.Add(t);
            var f = Fields(ln);
            string F(int n) => n < f.Length ? f[n] : "";
            if (ln[0] == 'R') results++;
            // Patient id is P-4's first component, else P-3's.
            if (ln[0] == 'P') pid = F(3).Split('^')[0] != "" ? F(3).Split('^')[0] : F(2).Split('^')[0];
            if (ln[0] == 'O')
            {
                orders++;
                string sid = OrderSid(F(2), F(3));
                o12 = F(11).Trim();
                // Only the last O record's O-12 and O-16 appear in the outline.
                o16 = F(15);
                bool qc = o12.Equals("Q", StringComparison.OrdinalIgnoreCase) || F(12).Trim().Equals("Q", StringComparison.OrdinalIgnoreCase)
                    || Regex.IsMatch(o16.Replace('^', ' '), @"\b(QC|CTRL|CONTROL)\b", RegexOptions.IgnoreCase)
                    || SampleIdIsQc(sid) || ExtraMatch(sid, pid);
                if (bioSys)
                    foreach (int n in new[] { 18, 19 })
                        if (F(n).Replace("^", "").Trim().Length > 0) { userField = true; qc = true; } // sample profile customer field / dilution
                if (qc || Rule(ruleType, rv, sid, sid, "", pid)) anyQc = true;
                else if (sid != "") nonQc.Add(sid);
            }
        }
        // With no orders the source rule decides on the patient id alone.
        if (orders == 0 && Rule(ruleType, rv, "", "", "", pid)) anyQc = true;
        bool isResult = results > 0;
        string outline = $"ASTM {sys} recs={string.Join(",", recs)} O={orders} R={results} O-12={o12} O-16={Trunc(o16, 20)} userfield={(userField ? "yes" : "no")}";
        return new(isResult, isResult && anyQc, outline, isResult ? nonQc.ToArray() : null);
    }

    /// <summary>Rebuild an outgoing transmission keeping only control order(s), so patient records never leave the instrument.<para/>
    /// HL7: front segments, control OBR/ORC/SPM groups with their segments, and per patient group a placeholder PID unless the PID itself is a control.<br/>
    /// ASTM: H and the records before the first block, control P/O blocks (a patient P is replaced by a numbered placeholder), and the original or a new L.<br/>
    /// Unchanged: message is QC as it stands, transmit as given. NothingQc: no control in it, nothing to transmit. CannotSplit: cannot tell, caller decides.</summary>
    public enum ExtractKind { Unchanged, Rebuilt, NothingQc, CannotSplit }
    public sealed record Extraction(ExtractKind Kind, string? Message, int KeptGroups, int RemovedGroups, string Note);

    public static Extraction ExtractQcOnly(string protocol, string msg, string ruleType, string ruleValue, string? extraPattern = null)
    {
        _extra = CompilePattern(extraPattern);
        try
        {
            return protocol switch
            {
                "hl7v2" => ExtractHl7(msg, ruleType, ruleValue),
                "raw" => new(ExtractKind.Unchanged, msg, 1, 0, "single-sample frame"),
                _ => ExtractAstm(msg, ruleType, ruleValue),
            };
        }
        catch (Exception ex) { return new(ExtractKind.CannotSplit, null, 0, 0, "extract failed: " + ex.Message); } // unsure: caller decides
    }

    // Order sample id: first component of O-3, else its third, else its second; O-4 likewise when O-3 gives nothing.
    static string OrderSid(string o3, string o4)
    {
        // Components are tried in the order 1, 3, 2; e.g. "^^QC01" gives QC01 and "^S22" gives
        // S22.
        static string Pick(string f) { var ff = f.Split('^'); return ff.Length > 0 && ff[0].Trim() != "" ? ff[0].Trim() : ff.Length > 2 && ff[2].Trim() != "" ? ff[2].Trim() : ff.Length > 1 ? ff[1].Trim() : ""; }
        string s = Pick(o3); return s != "" ? s : Pick(o4);
    }

    // A patient record is kept verbatim only when its own id marks it as a control; otherwise a placeholder replaces it.
    static bool PidIsControl(string id, string ruleType, string rv) =>
        SampleIdIsQc(id) || ExtraMatch(id) || (ruleType == "regex_pid_3" && id != "" && Rule(ruleType, rv, "", "", "", id))
            || (ruleType == "empty_pid_3" && id == "");

    // HL7: PID opens a patient group; PD1, PV1, PV2, NK1, AL1, DG1 before its first OBR/ORC/SPM belong to the patient, not to a specimen group.
    static Extraction ExtractHl7(string msg, string ruleType, string rv)
    {
        char fs = '|';
        var lines = msg.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 || !lines[0].StartsWith("MSH")) return new(ExtractKind.CannotSplit, null, 0, 0, "HL7 without MSH");
        fs = lines[0].Length > 3 ? lines[0][3] : '|';
        // MSH gets the field separator back as MSH-1, so F[n] = field n for every segment
        var segs = lines.Select(t => { var F = t.Split(fs); if (t.StartsWith("MSH")) { var q = F.ToList(); q.Insert(1, fs.ToString()); F = q.ToArray(); } return new Seg { Id = t.Length >= 3 ? t[..3] : t, Text = t, F = F }; }).ToList();
        var msh = segs[0].F;
        static string First(string v) => v.Split('^')[0];
        string M(int n) => n < msh.Length ? msh[n] : "";
        string proc = First(M(11)), calib = First(M(16)).Trim();
        // Whole message is QC: forward untouched
        if (proc.StartsWith("Q", System.StringComparison.OrdinalIgnoreCase) || calib == "2" || ruleType == "always_qc")
            return new(ExtractKind.Unchanged, msg, 1, 0, "whole message is QC (analyzer flag)");

        // Specimen groups: control groups forward, patient groups out
        var front = new List<Seg>();
        var groups = new List<(Seg? pidSeg, List<Seg> pre, List<List<Seg>> grp)>();
        (Seg? pidSeg, List<Seg> pre, List<List<Seg>> grp)? g = null;
        List<Seg>? cur = null;
        foreach (var s in segs)
        {
            // MSH always stays at the front, whatever follows.
            if (s == segs[0]) { front.Add(s); continue; }
            switch (s.Id)
            {
                // Every PID starts a new patient group and closes any open specimen group.
                case "PID": g = (s, new List<Seg>(), new List<List<Seg>>()); groups.Add(g.Value); cur = null; break;
                case "PD1" or "PV1" or "PV2" or "NK1" or "AL1" or "DG1":
                    if (g == null) { g = (null, new List<Seg>(), new List<List<Seg>>()); groups.Add(g.Value); }
                    if (cur == null) g.Value.pre.Add(s); else cur.Add(s);
                    break;
                case "OBR" or "ORC" or "SPM":
                    // A repeated SPM or OBR, or an ORC after an OBR/ORC, opens a new specimen group
                    if (cur == null || (s.Id == "SPM" && cur.Any(x => x.Id == "SPM")) || (s.Id == "OBR" && cur.Any(x => x.Id == "OBR")) || (s.Id == "ORC" && cur.Any(x => x.Id is "OBR" or "ORC")))
                    {
                        if (g == null) { g = (null, new List<Seg>(), new List<List<Seg>>()); groups.Add(g.Value); }
                        cur = new(); g.Value.grp.Add(cur);
                    }
                    cur.Add(s);
                    break;
                // Segments before any PID or order stay in front; segments after a PID but before
                // its first order are patient-level.
                default: if (cur != null) cur.Add(s); else if (g != null) g.Value.pre.Add(s); else front.Add(s); break;
            }
        }
        int total = groups.Sum(b => b.grp.Count);
        // A message without any order or specimen segment has no control to forward.
        if (total == 0) return new(ExtractKind.NothingQc, null, 0, 0, "no specimen groups");

        bool Control(List<Seg> grp, string pid3)
        {
            string sid = "", obr3 = "", obr4 = "";
            bool spmQc = false;
            foreach (var sg in grp)
            {
                string F(int n) => n < sg.F.Length ? sg.F[n] : "";
                // Same OBR control-level test as in Hl7, so classification and extraction agree on
                // which groups are controls.
                if (sg.Id == "OBR") { obr3 = First(F(3)); obr4 = F(4); if (sid == "") sid = obr3 != "" ? obr3 : First(F(2)); if (F(20).Trim() != "" && !F(20).Contains('&') && F(9).Trim() == "" && Regex.IsMatch(First(F(17)).Trim(), "^[HML]$", RegexOptions.IgnoreCase)) spmQc = true; }
                else if (sg.Id == "SPM") { if (First(F(11)).Equals("Q", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(F(4).Replace('^', ' '), @"^(Q|QC)\b|\bQC\b|\bCONTROL\b", RegexOptions.IgnoreCase)) spmQc = true; if (sid == "") sid = First(F(2)); }
            }
            return spmQc || obr4.Contains("QC", StringComparison.OrdinalIgnoreCase) || SampleIdIsQc(sid) || SampleIdIsQc(pid3) || ExtraMatch(sid, pid3) || Rule(ruleType, rv, sid, obr3, obr4, pid3);
        }

        var outSegs = new List<string>(front.Select(h => h.Text));
        int keptAll = 0, removed = 0;
        foreach (var (pidSeg, pre, grp) in groups)
        {
            string pid3 = pidSeg == null ? "" : First(pidSeg.F.Length > 3 ? pidSeg.F[3] : "");
            var flags = grp.Select(x => Control(x, pid3)).ToList();
            int q = flags.Count(x => x);
            // Counts removed patient groups; groups of a patient block with no control are still
            // counted.
            removed += flags.Count - q;
            if (q == 0) continue;
            keptAll += q;
            if (pidSeg != null)
            {
                // Mixed or patient PID: a placeholder PID replaces the patient identification
                bool pidIsControl = q == flags.Count && PidIsControl(pid3, ruleType, rv);
                // The placeholder "PID|1" keeps the group shape for the receiver while dropping
                // every identifying field; a PID is kept as is only when every group under it is a
                // control and its own id marks a control.
                outSegs.Add(pidIsControl ? pidSeg.Text : "PID" + fs + '1');
                // Patient-level NTE and OBX travel only with a kept control PID; with a
                // placeholder they could still carry patient text, so they are dropped.
                outSegs.AddRange(pre.Where(x => x.Id is "NTE" or "OBX" && q == flags.Count && pidIsControl).Select(x => x.Text));
            }
            for (int i = 0; i < grp.Count; i++)
                if (flags[i]) outSegs.AddRange(grp[i].Select(x => x.Text));
        }
        if (keptAll == 0) return new(ExtractKind.NothingQc, null, 0, removed, "no control group");
        var outMsg = string.Join("\r", outSegs) + "\r";
        // A rebuild that reproduces every input line in order is reported as Unchanged and returns
        // the original text, so the caller does not see a Rebuilt message that differs only in
        // line endings.
        if (removed == 0 && outMsg.TrimEnd('\r') == string.Join("\r", lines)) return new(ExtractKind.Unchanged, msg, keptAll, 0, "all groups are controls");
        return new(ExtractKind.Rebuilt, outMsg, keptAll, removed, removed > 0 ? $"kept {keptAll} control group(s), removed {removed} patient group(s)" : $"controls only; patient identification removed");
    }

    // ASTM: H, then P blocks with their O orders, then L. Without any O record the transmission is judged as one sample and forwarded as is.
    static Extraction ExtractAstm(string msg, string ruleType, string rv)
    {
        char fs = '|';
        var all = msg.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(r => Regex.Replace(r, @"^[\x02]?\d(?=[A-Z]\|)", ""))
                .Where(r => r.Length > 1 && r[1] == '|').ToList();
        if (all.Count == 0 || all[0][0] != 'H') return new(ExtractKind.CannotSplit, null, 0, 0, "ASTM without H record");
        fs = all[0][1];
        var h = all[0].Split(fs);
        // Whole transmission is QC: forward untouched
        if (h.Length > 11 && h[11].StartsWith("Q") || ruleType == "always_qc")
            return new(ExtractKind.Unchanged, msg, 1, 0, "whole transmission is QC (H-12)");
        var sys = h.Length > 4 ? h[4].Split('^')[0] : "";
        bool bioSys = sys.StartsWith("BA", StringComparison.OrdinalIgnoreCase) || all[0].Contains("BIOSYSTEMS", StringComparison.OrdinalIgnoreCase);

        // O record is a control: O-12/O-13 = Q, O-16 names a control, QC sample id, or (Biosystems) fields 18/19 carry content
        bool IsControlOrder(List<string> ord, string pid)
        {
            var f = ord[0].Split(fs);
            string F(int n) => n < f.Length ? f[n] : "";
            string sid = OrderSid(F(2), F(3));
            bool qc = F(11).Trim().Equals("Q", System.StringComparison.OrdinalIgnoreCase) || F(12).Trim().Equals("Q", System.StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(F(15).Replace('^', ' '), @"\b(QC|CTRL|CONTROL)\b", RegexOptions.IgnoreCase)
                || SampleIdIsQc(sid) || ExtraMatch(sid, pid);
            if (bioSys)
                foreach (int n in new[] { 18, 19 })
                    if (F(n).Replace("^", "").Trim().Length > 0) qc = true; // sample profile customer field / dilution
            return qc || Rule(ruleType, rv, sid, sid, "", pid);
        }

        var preH = new List<string> { all[0] };
        string? terminator = null;
        var blocks = new List<(string? pid, List<List<string>> orders)>();
        (string? pid, List<List<string>> orders)? block = null;
        List<string>? order = null;
        foreach (var ln in all.Skip(1))
        {
            switch (ln[0])
            {
                case 'P': block = (ln, new List<List<string>>()); blocks.Add(block.Value); order = null; break;
                case 'O':
                    if (block == null) { block = (null, new List<List<string>>()); blocks.Add(block.Value); }
                    order = new() { ln }; block.Value.orders.Add(order);
                    break;
                case 'L': terminator = ln; break;
                // Records before the first block ride along with H; C/M records of a block outside its orders are dropped with it, anything else there cannot be placed
                default:  if (order != null) order.Add(ln);
                          else if (block == null) preH.Add(ln);
                          else if (ln[0] is not ('C' or 'M')) return new(ExtractKind.CannotSplit, null, 0, 0, $"record {ln[0]} outside an order");
                          break;
            }
        }
        int total = blocks.Sum(b => b.orders.Count);
        // Without O records there is nothing to split by order, so the whole transmission is
        // passed through and judged as one sample elsewhere.
        if (total == 0) return new(ExtractKind.Unchanged, msg, 1, 0, "no orders (judged as one sample)");
        var kept = new List<string>(preH);
        int keptAll = 0, removed = 0, patientBlocks = 0;
        bool genuine = false;
        foreach (var (pBlock, ords) in blocks)
        {
            string pid = "";
            if (pBlock != null) { var f = pBlock.Split(fs); string P(int n) => n < f.Length ? f[n] : ""; pid = P(3).Split('^')[0] != "" ? P(3).Split('^')[0] : P(2).Split('^')[0]; }
            var flags = ords.Select(o => IsControlOrder(o, pid)).ToList();
            int q = flags.Count(x => x);
            removed += flags.Count - q;
            if (q == 0) continue;
            keptAll += q; patientBlocks++;
            if (pBlock != null)
            {
                bool pidIsControl = q == flags.Count && PidIsControl(pid, ruleType, rv);
                // A replaced patient record becomes "P|n", numbered by the kept blocks, e.g. the
                // second kept block gives "P|2".
                kept.Add(pidIsControl ? pBlock : $"P{fs}{patientBlocks}");
                // Genuine is set only if the replaced P record held something beyond its type and
                // sequence; a bare "P|1" swapped for "P|1" still counts as unchanged when no order
                // was removed.
                if (!pidIsControl && pBlock.Split(fs).Skip(2).Any(x => x.Trim().Length > 0)) genuine = true; // patient identification was removed
            }
            for (int i = 0; i < ords.Count; i++) if (flags[i]) kept.AddRange(ords[i]);
        }
        if (keptAll == 0) return new(ExtractKind.NothingQc, null, 0, removed, "no control order");
        // A missing terminator is replaced by "L|1|N", using the transmission's own field
        // separator.
        kept.Add(terminator ?? $"L{fs}1{fs}N");
        // Unchanged here returns the original text, which keeps any frame numbers and STX that the
        // rebuild strips.
        if (removed == 0 && !genuine) return new(ExtractKind.Unchanged, msg, keptAll, 0, "all orders are controls");
        return new(ExtractKind.Rebuilt, string.Join("\r", kept) + "\r", keptAll, removed, $"kept {keptAll} control order(s), removed {removed} patient order(s)");
    }

    // Per-source rule: the type selects the field, the value the prefix / substring / pattern (default QC).
    static bool Rule(string type, string v, string sampleId, string obr3, string obr4, string pid3)
    {
        // An empty rule value means the default "QC" prefix, substring or pattern.
        v ??= "";
        try
        {
            return type switch
            {
                "always_qc" => true,
                "sample_id_prefix" => sampleId.StartsWith(v == "" ? "QC" : v, StringComparison.OrdinalIgnoreCase),
                "obr3_contains" => obr3.Contains(v == "" ? "QC" : v, StringComparison.OrdinalIgnoreCase),
                "obr4_contains" => obr4.Contains(v == "" ? "QC" : v, StringComparison.OrdinalIgnoreCase),
                "regex_pid_3" => Regex.IsMatch(pid3, StripDelims(v == "" ? "/^QC/i" : v), RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50)),
                "empty_pid_3" => pid3 == "",
                _ => false
            };
        }
        catch { return false; }
    }

    /// <summary>
    /// Matches "QC", "CTRL" or "CONTROL" at the start followed by a separator, a digit or the end:
    /// QC-1, CTRL2 and Control match, QCX does not.
    /// </summary>
    static bool SampleIdIsQc(string sid) => Regex.IsMatch(sid.Trim(), @"^(QC|CTRL|CONTROL)([-_ ]|\d|$)", RegexOptions.IgnoreCase);

    static string StripDelims(string php)
    {
        // Only a pattern wrapped in slashes with lowercase flags is unwrapped; the flags are
        // ignored and case-insensitive matching is always applied by the caller.
        var m = Regex.Match(php, @"^/(.*)/[a-z]*$");
        return m.Success ? m.Groups[1].Value : php;
    }

    static string Trunc(string s, int n) => s.Length > n ? s[..n] + "…" : s;

    sealed class Seg
    {
        public string Id = "";
        public string Text = "";
        public string[] F = Array.Empty<string>();
    }
}
