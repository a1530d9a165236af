using OS.OBDII.Views;
using static OS.OBDII.Tests.TestApp;

namespace OS.OBDII.Tests;

public class StartTests
{
    [Fact]
    public void UserPIDsPageLoads()
    {
        Window();
        var page = Ui(() => new UserPIDSPage());
        Assert.NotNull(page);
    }
}
