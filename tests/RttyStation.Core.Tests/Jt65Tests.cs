using RttyStation.Core.Jt65;

namespace RttyStation.Core.Tests;

public sealed class Jt65Tests
{
    [Fact]
    public void ReedSolomonCorrectsErrorsAndErasuresAndRefusesTooMany()
    {
        var rnd = new Random(7);
        int[] sent = Jt65Code.Encode(Jt65Message.Pack("K1ABC W9XYZ EN37"));
        int[] positions = Enumerable.Range(0, 63).OrderBy(_ => rnd.Next()).ToArray();
        // 12 errors and 26 erasures: 2·12 + 26 = 50 of the 51 parity symbols.
        var code = Jt65Rs.SentToKarn(sent);
        foreach (int k in positions.Take(38)) code[k] ^= 1 + rnd.Next(63);
        Assert.True(Jt65Rs.Decode(code, positions.Skip(12).Take(26).ToArray()) >= 0);
        Assert.Equal("K1ABC W9XYZ EN37", Jt65Message.Unpack(Jt65Rs.MessageFromKarn(code)));

        // 30 errors without erasures are beyond the 25 the code can correct.
        code = Jt65Rs.SentToKarn(sent);
        foreach (int k in positions.Take(30)) code[k] ^= 1 + rnd.Next(63);
        Assert.True(Jt65Rs.Decode(code, Array.Empty<int>()) < 0);
    }
}
