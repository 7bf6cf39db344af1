/*
 * Checks the splash scene: online, the loading bar is partway after half a second and the
 * dashboard loads soon after; offline, a reconnect button appears and only leads on once the
 * network is back.
 */
using UnityEngine;
using Xunit;

public class SplashTests : GameTest
{
    public SplashTests(ServerFixture server) : base(server) { }

    [Fact]
    public void OnlineTheBarFillsAndTheDashboardLoads()
    {
        Game.Start();
        Assert.Equal("Splash", EngineHost.Scene);
        Game.Run(0.5);
        Assert.Matches("loadingBar slider 0\\.[3-7]", Screen);
        Until(() => EngineHost.Scene == "Dash", 3, "Dash");
    }

    [Fact]
    public void OfflineTheAlertShowsAndReconnectLoadsTheDashboardOnceTheNetworkIsBack()
    {
        Game.Start();
        Do("net off");
        Game.Run(1);
        Assert.Contains("reconnectButton [button]", Screen);
        Do("click reconnectButton");
        Game.Run(1.5);
        Assert.Equal("Splash", EngineHost.Scene);
        Do("net on", "click reconnectButton");
        Until(() => EngineHost.Scene == "Dash", 3, "Dash");
    }
}
