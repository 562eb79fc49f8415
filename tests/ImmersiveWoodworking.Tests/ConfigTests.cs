using ImmersiveWoodworking;
using Xunit;

public class ConfigTests
{
    // J2: Sanitize clamps what a hand-edited file got wrong; the drop count never passes the per-log amount.
    [Fact]
    public void SanitizeClampsOutOfRangeValues()
    {
        var cfg = new ImmersiveWoodworkingConfig { ChopSeconds = 9f, FirewoodPerLog = 0, FirewoodDropCount = 5, AxeDurabilityPerLog = 1 };
        cfg.Sanitize();
        Assert.Equal(2f, cfg.ChopSeconds);
        Assert.Equal(1, cfg.FirewoodPerLog);
        Assert.Equal(1, cfg.FirewoodDropCount);
        Assert.Equal(3, cfg.AxeDurabilityPerLog);
    }
}
