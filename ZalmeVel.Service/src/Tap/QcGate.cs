using System.Text;
using ZalmeVel.Core;
using ZalmeVel.Outbox;

namespace ZalmeVel.Service.Tap;

public static class QcGate
{
  public sealed record Decision(bool Send, string? Payload, string Why);

  public static Decision Decide(TapConfig cfg, string protocol, string msg, ListenerDiag d)
  {
    // Sender diagnostics must never stop a message from being classified, so any failure there is
    // ignored.
    try { d.NoteSender(protocol, msg); } catch { }

    QcFilter.Verdict v;
    try { v = QcFilter.Classify(protocol, msg, cfg.QcRuleType, cfg.QcRuleValue, cfg.QcSampleIdPattern); }
    catch (Exception ex)
    {
      // Can't tell what this message is. Default is QUARANTINE (safest under a strict qc-only
      // hospital policy): patient data is held locally, not forwarded and not lost.
      if (cfg.ForwardFilter == "capture_all") return new Decision(true, msg, "capture_all");
      Quarantine.Put(cfg.ConnectionId, protocol, msg, "could not classify: " + ex.Message);
      d.Error("a message could not be classified and was kept on this PC (quarantine), not sent");
      Interlocked.Increment(ref d.Quarantined);
      return new Decision(false, null, "quarantined");
    }

    // Non-result messages are never sent, even in capture_all mode, and they are not counted as
    // quarantined.
    if (!v.IsResult) { d.NoteOther("non-result: " + v.Outline); return new Decision(false, null, "not a result"); }

    if (cfg.ForwardFilter == "capture_all")
    {
      // In capture_all, patient results are sent as well; they are counted as skipped only for
      // diagnostics.
      if (v.IsQc) Interlocked.Increment(ref d.QcForwarded);
      else { Interlocked.Increment(ref d.NonQcSkipped); d.NoteOther("captured (capture-all mode, patient results are sent): " + v.Outline); }
      return new Decision(true, msg, "capture_all");
    }

    if (!v.IsQc)
    {
      Interlocked.Increment(ref d.NonQcSkipped);
      d.NoteOther("kept local (not QC): " + v.Outline);
      d.NoteNonQcIds(v.NonQcSampleIds);
      return new Decision(false, null, "not QC");
    }

    // Extraction runs only after the message is known to hold QC, so each mixed message is parsed
    // twice.
    var extraction = QcFilter.ExtractQcOnly(protocol, msg, cfg.QcRuleType, cfg.QcRuleValue, cfg.QcSampleIdPattern);
    switch (extraction.Kind)
    {
      case QcFilter.ExtractKind.Unchanged:
        Interlocked.Increment(ref d.QcForwarded);
        return new Decision(true, msg, extraction.Note);
      case QcFilter.ExtractKind.Rebuilt:
        Interlocked.Increment(ref d.QcForwarded);
        Interlocked.Increment(ref d.MixedSplit);
        d.NoteOther("mixed message: " + extraction.Note + " (patient groups stayed on this PC)");
        return new Decision(true, extraction.Message!, extraction.Note);
      default:
        // The message mixed QC with patient data and the QC part could not be cleanly separated.
        // Quarantine (keep locally) rather than guess or leak patient data.
        Quarantine.Put(cfg.ConnectionId, protocol, msg, extraction.Note);
        Interlocked.Increment(ref d.Quarantined);
        d.Error("a QC message mixed with patient data could not be separated; kept on this PC (quarantine), not sent");
        return new Decision(false, null, "quarantined: " + extraction.Note);
    }
  }

  // Personal columns, by COLUMN HEADER. Hospital/device export templates put the patient name,
  // date of birth, age, sex, phone, address and ID in their own columns; these carry PHI the same
  // way the Name:/PID segments do. Strip them from any TABULAR QC export before it leaves the PC.
  // NEVER strip operational columns: sample barcode/rack/position, sample no, control id/lot,
  // analyser S/N, flags, messages.
  static readonly System.Text.RegularExpressions.Regex Personal = new System.Text.RegularExpressions.Regex(
    @"^(patient[ _-]?name|pat[ _-]?name|name|first[ _-]?name|last[ _-]?name|middle[ _-]?name|surname|full[ _-]?name|dob|date[ _-]?of[ _-]?birth|birth[ _-]?date|birthdate|age|age[ _-]?years|sex|gender|address|addr|street|city|pin[ _-]?code|zip|phone|mobile|mobile[ _-]?no|contact|contact[ _-]?no|email|e-mail|aadhaar|aadhar|uid|abha|guardian|father[ _-]?name|husband[ _-]?name|ref[ _-]?doctor|referring[ _-]?doctor)$",
    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

  public sealed record TableResult(string Text, string[] Removed);

  public static TableResult StripPersonalColumns(string text)
  {
    var nl = text.Contains("\r\n") ? "\r\n" : "\n";
    var lines = text.Split(nl);
    if (lines.Length < 1 || lines[0].Length == 0) return new TableResult(text, Array.Empty<string>());
    // Tab wins outright; otherwise semicolon is chosen only when it splits the header into more
    // cells than comma does, so ties go to comma.
    var sep = lines[0].Contains('\t') ? '\t' : (lines[0].Split(';').Length > lines[0].Split(',').Length ? ';' : ',');
    var head = SplitRow(lines[0], sep);
    var drop = new HashSet<int>();
    for (var i = 0; i < head.Count; i++)
      if (Personal.IsMatch(head[i].Trim().Trim('"').Trim())) drop.Add(i);
    if (drop.Count == 0) return new TableResult(text, Array.Empty<string>());
    var sb = new StringBuilder();
    for (var li = 0; li < lines.Length; li++)
    {
      if (li > 0) sb.Append(nl);
      // Empty lines keep their separator, so blank lines and a trailing newline survive the
      // rebuild.
      if (lines[li].Length == 0) continue;
      var cells = SplitRow(lines[li], sep);
      // Rows shorter than the header just lose whichever dropped indexes they have; extra cells
      // beyond the header are kept.
      sb.Append(string.Join(sep, cells.Where((_, i) => !drop.Contains(i))));
    }
    return new TableResult(sb.ToString(), drop.Select(i => head[i].Trim().Trim('\"')).ToArray());
  }

  // Split a CSV/TSV row honouring double quotes, so embedded separators (name "Smith; John") don't break the column
  // count when we test the QC marker and rebuild the line.
  static List<string> SplitRow(string line, char sep)
  {
    var cells = new List<string>(); var cur = new StringBuilder(); bool q = false;
    for (var i = 0; i < line.Length; i++)
    {
      var c = line[i];
      // Quote characters are kept in the cell and only toggle the in-quotes state, so rebuilt rows
      // keep their original quoting.
      if (c == '"') { q = !q; cur.Append(c); continue; }
      if (c == sep && !q) { cells.Add(cur.ToString()); cur.Clear(); continue; }
      cur.Append(c);
    }
    cells.Add(cur.ToString());
    return cells;
  }

  public static Decision DecideFile(TapConfig cfg, string text, string encoding, ListenerDiag d, string name)
  {
    if (cfg.ForwardFilter == "capture_all") return new Decision(true, text, "capture_all");
    // Base64 content (xlsx) cannot be filtered on this PC, so in qc-only mode it is not sent.
    if (encoding == "base64") return new Decision(false, null, "xlsx cannot be filtered for QC on this PC");

    // HL7 batch/log files: split into single messages and keep only the QC OBRs.
    var parts = SplitMessages(text, out var proto);
    if (parts != null)
    {
      var keep = new List<string>(); int quarantined = 0;
      foreach (var part in parts)
      {
        // Each split message goes through the full Decide path, so per-message counters and
        // quarantine files accumulate once per part, not once per file.
        var dd = Decide(cfg, proto!, part, d);
        if (dd.Send) keep.Add(dd.Payload!);
        else if (dd.Why.StartsWith("quarantined")) quarantined++;
      }
      if (keep.Count == 0)
        return new Decision(false, null, quarantined > 0 ? "quarantined" : "no QC in file");
      return new Decision(true, string.Join("\r\n", keep), $"{keep.Count} QC message(s) of {parts.Count}");
    }

    // Tabular exports (CSV/TSV): STRIP personally-identifying COLUMNS first (by header name) so they never
    // leave the PC, then keep only QC rows when there's a type column. Order matters: a hospital export with a
    // QC-labelled col 8 + patient name in col 3 must be stripped before upload, not just left "mostly clean".
    var stripped = StripPersonalColumns(text);
    if (stripped.Removed.Length > 0)
      d.NoteOther(name + ": removed personal column(s) before upload: " + string.Join(", ", stripped.Removed));
    var afterColFilter = DropPatientRows(stripped.Text, out var dropped);
    if (dropped > 0) d.NoteOther($"{name}: {dropped} patient row(s) removed before upload");
    if (afterColFilter == null) return new Decision(false, null, "no QC rows");
    return new Decision(true, afterColFilter, "table");
  }

  // Split a CSV/TSV into data rows. If the header has a type-like column WITH a QC marker, drop rows
  // explicitly labeled patient. If no such column exists, forward everything (analyser is QC-only).
  static readonly System.Text.RegularExpressions.Regex TypeCol = new System.Text.RegularExpressions.Regex(
    @"^(is[ _-]?qc|qc|qc[ _-]?flag|sample[ _-]?type|specimen[ _-]?type|sample[ _-]?kind|type|result[ _-]?type|category)$",
    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
  static readonly System.Text.RegularExpressions.Regex QcVal = new System.Text.RegularExpressions.Regex(
    @"^(qc|q|c|ctrl|control|controls|y|yes|true|1|quality[ _-]?control)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
  static readonly System.Text.RegularExpressions.Regex PatVal = new System.Text.RegularExpressions.Regex(
    @"^(p|pt|patient|patients|sample|routine|n|no|false|0|s|stat)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

  /// <summary>
  /// Detect HL7 v2 (`MSH|`-first) and ASTM E1394 (`H|` record-first) and split the text
  /// into individual messages.
  /// </summary>
  internal static List<string>? SplitMessages(string text, out string? protocol)
  {
    protocol = null;
    // VT and FS are MLLP framing bytes; turning them into CR lets the MSH and H start-of-line
    // tests match framed captures.
    var norm = text.Replace("\x0B", "\r").Replace("\x1C", "\r");

    if (System.Text.RegularExpressions.Regex.IsMatch(norm, @"(^|[\r\n])MSH\|"))
    {
      protocol = "hl7v2";
      // Zero-width split keeps each "MSH|…" intact even when the file has no CR between
      // messages (single-line HL7 batch).
      var msgs = System.Text.RegularExpressions.Regex.Split(norm, @"(?=(?:^|(?<=[\r\n]))MSH\|)")
        .Select(x => x.Trim('\r', '\n', ' '))
        .Where(x => x.StartsWith("MSH|")).ToList();
      // Each message is re-joined with CR only, and batch/file envelope segments (FHS, BHS, BTS,
      // FTS) are removed so each part is a bare message.
      return msgs.Select(x => string.Join("\r", x.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
        .Where(l => !System.Text.RegularExpressions.Regex.IsMatch(l, @"^(FHS|BHS|BTS|FTS)\|")))).ToList();
    }

    // HL7 is tested first, so text containing both an MSH and an H record is split as HL7.
    if (System.Text.RegularExpressions.Regex.IsMatch(norm, @"(^|[\r\n])[\x02]?\d?H\|"))
    {
      protocol = "astm_e1394";
      // Strip any leading <STX>+frame-digit before a record letter.
      var ls = norm.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"^[\x02]?\d(?=[A-Z]\|)", "").TrimStart('\x02')).ToList();
      // Split on every H header; an L record closes the current message.
      var records = new List<string>();
      var current = new List<string>();
      foreach (var l in ls)
      {
        // A new H record flushes the previous message even when no L record closed it.
        if (l.StartsWith("H|") && current.Count > 0) { records.Add(string.Join("\r", current) + "\r"); current.Clear(); }
        // Only lines with a single-letter record type before the pipe are kept; stray text and
        // checksums are dropped.
        if (l.Length > 1 && l[1] == '|') current.Add(l);
        // The L record is added before the flush, so it ends the message it closes.
        if (l.StartsWith("L|")) { records.Add(string.Join("\r", current) + "\r"); current.Clear(); }
      }
      if (current.Count > 0) records.Add(string.Join("\r", current) + "\r");
      // Fragments that did not start with a header (records before the first H) are discarded.
      return records.Where(x => x.StartsWith("H|")).ToList();
    }

    return null;
  }

  internal static string? DropPatientRows(string text, out int dropped)
  {
    dropped = 0;
    var nl = text.Contains("\r\n") ? "\r\n" : "\n";
    var lines = text.Split(nl);
    if (lines.Length < 2) return text;
    var sep = lines[0].Contains('\t') ? '\t' : (lines[0].Split(';').Length > lines[0].Split(',').Length ? ';' : ',');
    var head = SplitRow(lines[0], sep).Select(h => h.Trim().Trim('\"').Trim()).ToList();
    // Only the first header matching TypeCol is used; later type-like columns are ignored.
    var ix = head.FindIndex(h => TypeCol.IsMatch(h));
    if (ix < 0) return text; // no type column -> cannot tell analyte-kind; forward (analyser already QC-only)
    // A row shorter than the header reads as an empty type value rather than throwing.
    var cells = lines.Skip(1).Where(l => l.Length > 0).Select(l => { var c = SplitRow(l, sep); return ix < c.Count ? c[ix].Trim().Trim('\"').Trim() : ""; }).ToList();
    // If any type cell is neither a known QC nor a known patient value (e.g. "Level 2"), the
    // column is not treated as a QC/patient marker and the whole table is forwarded unchanged.
    if (cells.Count == 0 || !cells.All(v => v == "" || QcVal.IsMatch(v) || PatVal.IsMatch(v))) return text;
    var sb = new StringBuilder(lines[0]); int qcRows = 0;
    for (var i = 1; i < lines.Length; i++)
    {
      if (lines[i].Length == 0) continue;
      var c = SplitRow(lines[i], sep);
      var v = ix < c.Count ? c[ix].Trim().Trim('\"').Trim() : "";
      // A blank type cell counts as patient, so a row only leaves when its marker positively
      // matches a QC value.
      if (PatVal.IsMatch(v) || v == "") { dropped++; continue; } // explicitly patient (or blank type) -> drop
      sb.Append(nl).Append(lines[i]); qcRows++;
    }
    // Returning null rather than just the header tells DecideFile to send nothing; a table whose
    // rows were all patient or blank uploads no header-only file.
    return qcRows == 0 ? null : sb.Append(nl).ToString();
  }
}

public static class Quarantine
{
  /// <summary>
  /// Age is measured from file creation time in UTC, so a file written on day 0 is deleted on the
  /// first Prune after 14 days.
  /// </summary>
  public static readonly TimeSpan Keep = TimeSpan.FromDays(14);

  public static void Put(long connectionId, string protocol, string raw, string reason)
  {
    try
    {
      // The millisecond timestamp plus a GUID keeps names unique even for two puts in the same
      // millisecond on one connection.
      var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{connectionId}-{Guid.NewGuid():N}.json";
      File.WriteAllText(Path.Combine(AgentPaths.Quarantine, name), System.Text.Json.JsonSerializer.Serialize(new
      {
        connection_id = connectionId,
        protocol,
        reason,
        captured_at = DateTimeOffset.Now,
        raw
      }));
    }
    catch { }
  }

  public static int Count()
  {
    // An unreadable or missing folder reports zero rather than throwing.
    try { return Directory.GetFiles(AgentPaths.Quarantine, "*.json").Length; } catch { return 0; }
  }

  public static void Prune()
  {
    try
    {
      foreach (var f in Directory.GetFiles(AgentPaths.Quarantine, "*.json"))
        if (DateTime.UtcNow - File.GetCreationTimeUtc(f) > Keep) File.Delete(f);
    }
    catch { }
  }
}
