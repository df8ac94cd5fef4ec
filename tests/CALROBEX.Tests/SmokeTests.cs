namespace Calrobex.Tests;

public class SmokeTests
{
    [Fact]
    public void Runs() => Assert.Equal(96, new Panel().DeviceDpi);
}
