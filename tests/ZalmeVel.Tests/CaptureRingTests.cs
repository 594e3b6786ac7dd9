using System.Text;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Tests;

public class CaptureRingTests
{
    [Fact]
    public void Shape_masks_every_letter_and_digit_and_names_the_framing()
    {
        const long id = 9001;
        var data = Encoding.ASCII.GetBytes("\x02" + "1P|1||PID123||Doe^Jane\r\x03" + "A7\r\n");
        CaptureRing.Add(id, data, data.Length);

        var shape = CaptureRing.Shape(id, 400);

        Assert.DoesNotContain("Doe", shape);
        Assert.DoesNotContain("123", shape);
        Assert.StartsWith("<STX>9a|9||aaa999||aaa^aaaa<CR><ETX>", shape);
        Assert.Contains("STX 1", CaptureRing.ControlSummary(id));
        Assert.Contains("CR 2", CaptureRing.ControlSummary(id));
    }
}
