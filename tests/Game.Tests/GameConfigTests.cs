using Xunit;

public class GameConfigTests
{
    [Fact]
    public void RegionPicksTheGameServerAddressAndFallsBackToUs()
    {
        // Region names match in any case, asia maps to the cn server, and an unknown or null
        // region falls back to us.
        Assert.Equal("http://eu.game-server.example:80", GameConfig.GetHttpUrl("EU"));
        Assert.Equal("http://cn.game-server.example:80", GameConfig.GetHttpUrl("asia"));
        Assert.Equal("http://us.game-server.example:80", GameConfig.GetHttpUrl("mars"));
        Assert.Equal("http://us.game-server.example:80", GameConfig.GetHttpUrl(null));
    }
}
