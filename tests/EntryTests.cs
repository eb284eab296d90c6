/*
 * Pins ServerConsole.EntryMode to nine combinations of its seven flags.
 */
using Xunit;

public class EntryTests {
    [Fact]
    public void EntryModeFollowsItsRules() {
        Assert.Equal("status", ServerConsole.EntryMode(true, false, false, false, false, true, true));
        Assert.Equal("reject", ServerConsole.EntryMode(true, false, false, true, true, false, true));
        // Differs from the first case only in the first flag, which turns status into reject.
        Assert.Equal("reject", ServerConsole.EntryMode(false, false, false, false, false, true, true));
        Assert.Equal("console", ServerConsole.EntryMode(true, true, false, false, false, false, false));
        Assert.Equal("console", ServerConsole.EntryMode(false, false, true, false, false, false, false));
        Assert.Equal("reject", ServerConsole.EntryMode(true, false, false, true, false, false, false));
        // Differs from the case above only in the fifth flag, which turns reject into console.
        Assert.Equal("console", ServerConsole.EntryMode(true, false, false, true, true, false, false));
        Assert.Equal("reject", ServerConsole.EntryMode(true, false, true, false, true, false, false));
        Assert.Equal("copy", ServerConsole.EntryMode(true, false, false, false, true, false, false));
    }
}
