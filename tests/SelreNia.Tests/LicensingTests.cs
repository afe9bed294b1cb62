using ValsaRo.Licensing;
using ValsaRo.Licensing.Internal;

namespace SelreNia.Tests;

public class LicensingTests
{
    [Fact]
    public void HardwareId_IsStable()
    {
        Assert.Equal(HardwareId.Current(), HardwareId.Current());
        Assert.False(string.IsNullOrWhiteSpace(HardwareId.Current()));
    }
}
