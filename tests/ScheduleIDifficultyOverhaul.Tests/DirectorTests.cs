/*
 * Tests how the director reacts to session changes: a second player joining in co-op, a switch to
 * another save, and the local player's pursuit level. Each test loads its save through the shared
 * World fixture first.
 */
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace ScheduleIDifficultyOverhaul.Tests;

/// <summary>The director's branches around a session: co-op, a save switch and wanted-level waves.</summary>
[Collection(nameof(World))]
public sealed class DirectorTests(World world)
{
    [Fact]
    public void SecondPlayerSuspendsTheModAndEndsItsEvents()
    {
        world.Load();
        world.Type("do raid Bungalow now");
        var friend = new GameObject("Friend");
        friend.AddComponent<NetworkObject>();
        friend.AddComponent<Player>();
        // Spawning through the server manager registers a second networked player, so the status
        // command refuses it as co-op.
        InstanceFinder.ServerManager.Spawn(friend.GetComponent<NetworkObject>());
        Assert.Contains("Difficulty tests are unavailable in co-op", world.Type("do status"));
        var mark = world.Mark;
        world.Run(1f);
        Assert.Contains("Difficulty Overhaul suspended", world.Since(mark));
        Assert.False(world.Part<PropertyRaids>("raids").HasActiveEvent);
    }

    [Fact]
    public void SwitchingSavesStartsAFreshSession()
    {
        world.Load();
        world.Type("do raid Bungalow now");
        world.Run(1f);
        var mark = world.Mark;
        world.Load();
        Assert.Contains("Difficulty Overhaul active.", world.Since(mark));
        Assert.False(world.Part<PropertyRaids>("raids").HasActiveEvent);
        Assert.Null(GameObject.Find("Difficulty Overhaul Threats"));
        // Precision 1 compares to one decimal place, so the event clock must restart near zero on
        // the new load.
        Assert.Equal(0f, world.Part<EventClock>("clock").Now, 1);
    }

    [Fact]
    public void WavesArriveWhileWantedAndLeaveWhenThePursuitEnds()
    {
        var mark = world.Mark;
        // The save's pursuit value is rewritten to 2 before loading, so backup arrives during the
        // load itself.
        world.Load(json => json.Replace("\"pursuit\": 0", "\"pursuit\": 2"));
        Assert.Contains("Police backup arriving nearby: 5 armed officers.", world.Since(mark));
        Player.Local.CrimeData.CurrentPursuitLevel = PlayerCrimeData.EPursuitLevel.None;
        world.Run(3f);
        Assert.Contains("backup 0;", world.Type("do status"));
    }
}
