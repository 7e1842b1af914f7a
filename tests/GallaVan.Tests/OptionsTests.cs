using Xunit;

namespace Dorridex.Installer.Tests;

public class OptionsTests
{
    [Fact]
    public void ModeFlagsIgnoreCaseAndTheLastOneWins()
    {
        var options = Options.Parse(["--INSTALL", "--dir", "/games/Dorridex", "--Desktop", "--uninstall"]);

        Assert.Equal(Mode.Uninstall, options.Mode);
        Assert.Equal("/games/Dorridex", options.Dir);
        Assert.True(options.Desktop);
        Assert.False(options.Menu);
    }

    [Fact]
    public void ValueFlagsConsumeTheirValueEvenWhenItIsUnusable()
    {
        // "--menu" is taken as the pid, so it neither sets WaitPid nor counts as a flag.
        var options = Options.Parse(["--update", "--wait", "--menu", "--dir"]);

        Assert.Null(options.WaitPid);
        Assert.False(options.Menu);
        Assert.Null(options.Dir);
        Assert.Equal(42, Options.Parse(["--wait", "42"]).WaitPid);
    }
}
