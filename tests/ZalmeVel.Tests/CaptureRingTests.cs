using System.Text;
using System.Text.RegularExpressions;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Tests;

public class CaptureRingTests
{
    [Fact]
    public void Shape_masks_every_letter_and_digit_and_names_the_framing()
    {
        const long id = 9001;
        var data = Encoding.UTF8.GetBytes("\x02" + "1P|1||PID123||Doe^Jane\r\x03" + "A7\r\n" + "O|1|Şükrü Öz\r");
        CaptureRing.Add(id, data, data.Length);

        var shape = CaptureRing.Shape(id, 400);

        Assert.DoesNotContain("Doe", shape);
        Assert.DoesNotContain("123", shape);
        // Past the named control characters only the masks 'a' and '9' remain: no other letter or
        // digit, in any script, gets through.
        Assert.Matches(@"^[a9\W]*$", Regex.Replace(shape, "<[A-Z]+>", ""));
        Assert.StartsWith("<STX>9a|9||aaa999||aaa^aaaa<CR><ETX>", shape);
        Assert.Contains("STX 1", CaptureRing.ControlSummary(id));
        Assert.Contains("CR 3", CaptureRing.ControlSummary(id));
    }
}
