/*
 * Saves an outbox row that could not be delivered, with its reason, as a JSON file in the rejected
 * folder; any failure returns false rather than throwing.
 */
using System.Text.Json;

namespace ZalmeVel.Service.Tap;

public static class DeadLetter
{
    public static bool Put(ZalmeVel.Outbox.OutboxRow row, string why)
    {
        try
        {
            // The UTC millisecond prefix sorts files by write time, and the row id keeps apart
            // rows written in the same millisecond.
            var file = Path.Combine(AgentPaths.Rejected, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-outbox-{row.Id}.json");
            var payload = new
            {
                row.Id,
                row.AnalyzerConnectionId,
                row.Protocol,
                row.NormalizedJson,
                row.ReceivedAt,
                Why = why
            };
            File.WriteAllText(file, JsonSerializer.Serialize(payload));
            return true;
        }
        catch { return false; }
    }
}
