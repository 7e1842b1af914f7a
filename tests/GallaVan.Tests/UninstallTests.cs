/*
 * Checks that uninstalling from a location where nothing can be created ends in NoAccessException
 * carrying the localised Err.NoAccess text for that location.
 */
using Dorridex.Installer.Core;
using Xunit;

namespace Dorridex.Installer.Tests;

public class UninstallTests
{
    [Fact]
    public async Task AFolderThatCannotBeWrittenEndsInNoAccessWithItsText()
    {
        // Nothing can be created under /proc, not even by root.
        string location = "/proc/gallavan-test/Dorridex";
        var engine = new Engine(new Progress<Report>());

        var ex = await Assert.ThrowsAsync<NoAccessException>(() => engine.UninstallAsync(location, false, CancellationToken.None));

        Assert.Equal(Strings.Get("Err.NoAccess", location), ex.Message);
    }
}
