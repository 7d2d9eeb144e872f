/*
 * Tests settlement behaviour around the summon anchor: workers sleeping at night, waiting when no
 * anchor exists, rebuilding a removed anchor from gathered materials, server-granted rebuild
 * leases, anchor snapshots sent to clients, and villagers spawning near meadows ruins. Hire and
 * Settled give a world with an anchor and a claimed Harvester. Fake peers are added with
 * WorldHost.Join, and Last reads what each peer received. AsClient clears ZNet's private server
 * flag so client-side handlers run. It is disposed inside the Game's using, so the flag is set
 * back while ZNet.instance still exists.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class SettlementTests {
    static readonly Vector3 AnchorSpot = new Vector3(0f, 37.65f, -3f);
    /// <summary>
    /// One in-game day in net-time seconds as these tests use it: 1.8 days (3240 s) falls at night
    /// and 2.3 days (4140 s) after dawn.
    /// </summary>
    const double Day = 1800d;

    /// <summary>Spawns a villager in front of the player at a spot, claims it and picks its class in the panel.</summary>
    internal static Villager Hire(Game game, string name, string role, Vector3 at) {
      // Moving the player first matters because the class is set on the villager spawned in front
      // of the player.
      game.Goto(at);
      return game.Classed(name, role);
    }

    static (Game, Villager) Settled() {
      var game = new Game();
      game.Anchor(AnchorSpot);
      return (game, Hire(game, "Ulf", "Harvester", new Vector3(0f, 37.65f, 0f)));
    }

    /// <summary>
    /// Distance on the ground plane only, so height differences between terrain and the anchor
    /// don't count.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    /// <summary>
    /// A worker counts as asleep while any child TextMesh shows the sleep text.
    /// </summary>
    static bool Sleeping(Villager v) => v.GetComponentsInChildren<TextMesh>().Any(t => t.text == "Z z z");

    [Fact]
    public void WorkersSleepBesideTheAnchorAtNightAndWakeAtDawnWhileDefendersAndCarriedOnesStay() {
      var (game, ulf) = Settled();
      using (game) {
        game.Goto(new Vector3(12f, 37.65f, 0f));
        game.Console("villager spawn Sten"); game.Console("villager guard");
        Villager sten = Game.Villager("Sten");
        ZNet.instance.SetNetTime(Day * 1.8);
        game.Wait(6f);
        ZDO z = ulf.View.GetZDO();
        Assert.True(z.GetBool("vc_workerPaused") && z.GetBool("vc_workerSleeping"));
        // Asleep, Ulf lies 2.4 to 5.6 m from the anchor, beside it rather than on it.
        Assert.InRange(Flat(ulf.transform.position, AnchorSpot), 2.4f, 5.6f);
        Assert.True(Sleeping(ulf));
        game.Goto(ulf.transform.position + new Vector3(0f, 0f, 3f));
        game.Aim(ulf.transform.position + Vector3.up);
        Assert.Contains("Sleeping at summon anchor", game.Screen());
        // Sten, given the guard command, never pauses for the night.
        Assert.False(sten.View.GetZDO().GetBool("vc_workerPaused"));
        ZNet.instance.SetNetTime(Day * 2.3);
        game.Wait(1f);
        Assert.False(z.GetBool("vc_workerPaused") || z.GetBool("vc_workerSleeping") || Sleeping(ulf));
        // Day 2.8 is the same time of night as 1.8, but a carried worker is not paused.
        ZNet.instance.SetNetTime(Day * 2.8);
        game.Console("villager carry");
        game.Wait(1f);
        Assert.False(z.GetBool("vc_workerPaused"));
      }
    }

    [Fact]
    public void AClaimedWorkerWithoutAnySettlementWaitsForAnAnchor() {
      var (game, ulf) = Settled();
      using (game) {
        // Clearing the settlement token and removing the anchor leaves the claimed worker with no
        // settlement at all.
        ulf.View.GetZDO().Set("vc_settlement", "");
        WorldHost.Remove(AnchorSpot + Vector3.up);
        game.Wait(0.5f);
        Assert.Equal("Needs a summon anchor", ulf.GetComponent<VillagerRoutine>().Status);
        Assert.True(ulf.View.GetZDO().GetBool("vc_workerPaused"));
      }
    }

    [Fact]
    public void ARemovedAnchorIsRebuiltFromWoodAndStoneTheWorkersGather() {
      using var game = new Game();
      game.Anchor(AnchorSpot);
      Villager ulf = Hire(game, "Ulf", "Harvester", new Vector3(0f, 37.65f, 20f)), bo = Hire(game, "Bo", "Hauler", new Vector3(6f, 37.65f, 20f));
      {
        // The two Stone go to Bo, the villager beside the player. That covers the stone the
        // rebuild needs, so only wood has to be gathered.
        game.Console("villager give Stone"); game.Console("villager give Stone");
        game.Goto(AnchorSpot);
        // Remove returns the name of what it took away.
        Assert.Equal("Removed VC_SummonAnchor(Clone)", WorldHost.Remove(AnchorSpot + Vector3.up));
        game.Wait(3f);
        Assert.Contains("SETTLEMENT anchor destroyed; workers will rebuild with 5 Wood + 2 Stone", game.Output);
        Assert.Equal(5, Player.m_localPlayer.GetInventory().CountItems("$item_wood"));
        Assert.StartsWith("Rebuild anchor: wood 0/5 · stone ", ulf.GetComponent<VillagerRoutine>().Status);
        Assert.Empty(UnityEngine.Object.FindObjectsByType<SummonAnchor>(FindObjectsSortMode.None));
        game.Goto(AnchorSpot + new Vector3(0f, 0f, -5f));
        // Five branch pickables give the workers wood to gather, and the player then stands 15 m
        // back.
        game.Console("spawn Pickable_Branch 5");
        game.Goto(AnchorSpot + new Vector3(0f, 0f, -15f));
        game.Wait(20f);
        Assert.Contains("SETTLEMENT rebuilt anchor with actual materials", game.Output);
        // Exactly one anchor comes back, within 1 cm of the old spot on the ground plane and owned
        // by the local player.
        SummonAnchor rebuilt = UnityEngine.Object.FindObjectsByType<SummonAnchor>(FindObjectsSortMode.None).Single();
        Assert.True(Flat(rebuilt.transform.position, AnchorSpot) < 0.01f);
        Assert.Equal(Player.m_localPlayer.GetPlayerID(), rebuilt.GetComponent<Piece>().GetCreator());
        foreach (Villager v in new[] { ulf, bo }) {
          // The rebuild uses up all the wood and stone the workers carried and clears their
          // anchor-missing flags.
          Assert.Equal(0, v.Human.GetInventory().CountItems("$item_wood") + v.Human.GetInventory().CountItems("$item_stone"));
          Assert.False(v.View.GetZDO().GetBool("vc_anchorMissing"));
        }
      }
    }

    static string Token(Villager v) => v.View.GetZDO().GetString("vc_settlement");
    /// <summary>
    /// Returns the last call with this method name that the peer received, as text, or null if it
    /// received none.
    /// </summary>
    static string Last(ZNetPeer peer, string method) => peer.m_received.LastOrDefault(c => c.m_method == method)?.ToString();

    [Fact]
    public void ARemotePlayerReceivesAnchorSnapshotsAndALeaseForAWorkerItHolds() {
      var (game, ulf) = Settled();
      using (game) {
        ZNetPeer bob = WorldHost.Join("Bob");
        // Within 2.1 s of joining, Bob has a snapshot naming Ulf's token and the local player as
        // owner.
        game.Wait(2.1f);
        Assert.Contains("\"token\":\"" + Token(ulf) + "\",\"owner\":" + Player.m_localPlayer.GetPlayerID(), Last(bob, "VC_Anchors"));
        // The anchor is removed, and the player then moves 300 m away so Bob takes over ownership
        // of Ulf's ZDO, which the lease request checks.
        game.Goto(new Vector3(0f, 37.65f, -1f));
        WorldHost.Remove(AnchorSpot + Vector3.up);
        game.Goto(AnchorSpot); game.Wait(0.5f);
        game.Goto(new Vector3(-300f, 37.65f, -300f)); game.Wait(0.1f);
        Assert.Equal(bob.m_uid, ulf.View.GetZDO().GetOwner());
        Assert.True(WorldHost.Rpc("Bob", "VC_RebuildLeaseRequest", new[] { Token(ulf), ulf.View.GetZDO().m_uid.ToString() }));
        Assert.Equal("VC_RebuildLease(" + Token(ulf) + ", True)", Last(bob, "VC_RebuildLease"));
        game.Wait(2f);
        // The next snapshot after the removal lists no anchors.
        Assert.Equal("VC_Anchors({\"anchors\":[]})", Last(bob, "VC_Anchors"));
      }
    }

    [Fact]
    public void TheServerLeasesARebuildOnlyToTheOwnerOfAClaimedWorkerWhoseAnchorIsMissing() {
      using var game = new Game();
      game.Anchor(AnchorSpot);
      string live = UnityEngine.Object.FindObjectsByType<SummonAnchor>(FindObjectsSortMode.None)[0].GetComponent<ZNetView>().GetZDO().GetString("vc_settlement");
      ZNetPeer bob = WorldHost.Join("Bob"), carl = WorldHost.Join("Carl");
      // Worker makes a bare ZDO owned by the given peer with a token, a claim and the missing
      // flag. Ask clears the peer's received calls first, so a null answer means the server sent
      // no lease reply.
      ZDO Worker(ZNetPeer owner, string token, bool claimed = true, bool missing = true) {
        ZDO z = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        z.SetOwner(owner.m_uid); z.Set("vc_settlement", token); z.Set("vc_claimant", claimed ? Player.m_localPlayer.GetPlayerID() : 0L); z.Set("vc_anchorMissing", missing);
        return z;
      }
      string Ask(ZNetPeer peer, string token, ZDO worker) {
        peer.m_received.Clear();
        WorldHost.Rpc(peer.m_playerName, "VC_RebuildLeaseRequest", new[] { token, worker.m_uid.ToString() });
        return Last(peer, "VC_RebuildLease");
      }
      ZDO bobs = Worker(bob, "T"), carls = Worker(carl, "T");
      // No reply when the asker doesn't own the worker, the token doesn't match, the token is 129
      // characters, the worker is unclaimed, or its anchor isn't missing.
      Assert.Null(Ask(carl, "T", bobs));
      Assert.Null(Ask(bob, "U", bobs));
      Assert.Null(Ask(bob, new string('T', 129), Worker(bob, new string('T', 129))));
      Assert.Null(Ask(bob, "T", Worker(bob, "T", claimed: false)));
      Assert.Null(Ask(bob, "T", Worker(bob, "T", missing: false)));
      // A token whose anchor still exists gets an explicit False.
      Assert.Equal("VC_RebuildLease(" + live + ", False)", Ask(bob, live, Worker(bob, live)));
      // Bob gets the lease. Carl is refused the same token while Bob holds it, Bob can renew it,
      // and after 30.1 s without renewal it passes to Carl.
      Assert.Equal("VC_RebuildLease(T, True)", Ask(bob, "T", bobs));
      Assert.Equal("VC_RebuildLease(T, False)", Ask(carl, "T", carls));
      Assert.Equal("VC_RebuildLease(T, True)", Ask(bob, "T", bobs));
      game.Wait(30.1f);
      Assert.Equal("VC_RebuildLease(T, True)", Ask(carl, "T", carls));
    }

    /// <summary>Until disposed of, this process takes the part of a game client (ZNet.IsServer is false).</summary>
    internal static IDisposable AsClient() {
      // m_isServer is private, so it is set through reflection on the current ZNet instance.
      var server = AccessTools.Field(typeof(ZNet), "m_isServer");
      server.SetValue(ZNet.instance, false);
      return new Undo(() => { if (ZNet.instance != null) server.SetValue(ZNet.instance, true); });
    }
    sealed class Undo : IDisposable { readonly Action undo; public Undo(Action undo) { this.undo = undo; } public void Dispose() => undo(); }

    /// <summary>
    /// Builds anchor snapshot JSON: a null token is written as a JSON null, and every record gets
    /// the same position and identity rotation.
    /// </summary>
    static string Snapshot(params (string token, long owner)[] anchors) =>
      "{\"anchors\":[" + string.Join(",", anchors.Select(a => "{\"token\":" + (a.token == null ? "null" : "\"" + a.token + "\"") + ",\"owner\":" + a.owner + ",\"position\":{\"x\":9,\"y\":37.65,\"z\":9},\"rotation\":{\"x\":0,\"y\":0,\"z\":0,\"w\":1}}")) + "]}";

    [Fact]
    public void AClientTakesAnchorSnapshotsOnlyFromTheServerAndDropsBadRecords() {
      var (game, ulf) = Settled();
      using (game)
      using (AsClient()) {
        long me = Player.m_localPlayer.GetPlayerID(), server = ZRoutedRpc.instance.GetServerPeerID();
        ZNetPeer bob = WorldHost.Join("Bob");
        ulf.View.GetZDO().Set("vc_settlement", "remote");
        void Send(long sender, string json) => ZRoutedRpc.instance.Deliver(sender, "VC_Anchors", json);
        // Anchors made from snapshots have a uid whose UserID is long.MinValue, which tells them
        // apart from real ones.
        int Remote() => Settlement.Anchors().Count(a => a.m_uid.UserID == long.MinValue);
        // A snapshot sent by a non-server peer is ignored.
        Send(bob.m_uid, Snapshot(("remote", me)));
        Assert.Equal(0, Remote());
        // Of four records, the null token, the 129-character token and the zero owner are dropped,
        // leaving one.
        Send(server, Snapshot(("remote", me), (null, me), (new string('x', 129), me), ("ownerless", 0L)));
        Assert.Equal(1, Remote());
        // Sending the same record again keeps its id instead of making a new anchor.
        ZDOID first = Settlement.Find(me, Vector3.zero, "remote").m_uid;
        Send(server, Snapshot(("remote", me)));
        Assert.Equal(first, Settlement.Find(me, Vector3.zero, "remote").m_uid);
        // 4097 records, a text of 1,048,577 characters and broken JSON are each rejected whole, so
        // the one record stays.
        Send(server, Snapshot(Enumerable.Repeat(("more", me), 4097).ToArray()));
        Send(server, Snapshot(("remote", me)).PadRight(1048577));
        Send(server, "{not json");
        Assert.Contains("Settlement sync rejected", game.Output);
        Assert.Equal(1, Remote());
        // An empty snapshot removes it, and Ulf, whose settlement was set to "remote", is marked
        // anchor-missing.
        Send(server, Snapshot());
        Assert.Equal(0, Remote());
        Assert.True(ulf.View.GetZDO().GetBool("vc_anchorMissing"));
      }
    }

    [Fact]
    public void AClientHoldsARebuildLeaseOnlyWhileTheServerGrantsIt() {
      var (game, ulf) = Settled();
      using (game)
      using (AsClient()) {
        ZNetPeer bob = WorldHost.Join("Bob");
        long server = ZRoutedRpc.instance.GetServerPeerID();
        // Acquire is true only after the server grants that token. A grant from Bob changes
        // nothing, a server False ends the lease, and an unrenewed grant has lapsed after 8.1 s.
        Assert.False(SettlementNetwork.Instance.Acquire(ulf, "T"));
        ZRoutedRpc.instance.Deliver(bob.m_uid, "VC_RebuildLease", "T", true);
        Assert.False(SettlementNetwork.Instance.Acquire(ulf, "T"));
        ZRoutedRpc.instance.Deliver(server, "VC_RebuildLease", "T", true);
        Assert.True(SettlementNetwork.Instance.Acquire(ulf, "T"));
        ZRoutedRpc.instance.Deliver(server, "VC_RebuildLease", "T", false);
        Assert.False(SettlementNetwork.Instance.Acquire(ulf, "T"));
        ZRoutedRpc.instance.Deliver(server, "VC_RebuildLease", "T", true);
        game.Wait(8.1f);
        Assert.False(SettlementNetwork.Instance.Acquire(ulf, "T"));
      }
    }

    /// <summary>
    /// Writes the config into the load directory before the world loads, so natural spawning tries
    /// every 10 s with the given chance and nearby limit.
    /// </summary>
    static Game RuinWorld(float chance, int limit) => new Game(beforeLoad: dir => {
      Directory.CreateDirectory(dir);
      File.WriteAllText(Path.Combine(dir, "local.valheim.villagecompanion.cfg"),
        "[NaturalSpawning]\nEnabled = true\nInterval = 10\nChance = " + chance + "\nNearbyLimit = " + limit + "\n");
    });

    [Fact]
    public void VillagersAppearNearASurvivingMeadowsRuinUpToTheNearbyLimit() {
      using var game = RuinWorld(100f, 1);
      // 21 s covers two spawn intervals, yet a limit of 1 leaves exactly one villager.
      game.Wait(21f);
      Villager found = UnityEngine.Object.FindObjectsByType<Villager>(FindObjectsSortMode.None).Single();
      Assert.Contains("Spawn source=ruin:WoodHouse2 name=" + found.Human.m_name, game.Output);
      // The villager appears within 20 m of the ruin and at least 15 m from the player.
      Vector3 ruin = new Vector3(60f, 37.65f, 60f);
      Assert.InRange(Flat(found.transform.position, ruin), 0f, 20f);
      Assert.True(Flat(found.transform.position, Player.m_localPlayer.transform.position) >= 15f);
    }

    [Fact]
    public void NoRuinVillagerComesWhereAPlayerBuiltOrWhenTheChanceIsZero() {
      // A chance of 0 spawns nothing in 11 s. With chance 100, an anchor built 15 m from the ruin
      // also stops it.
      using (var game = RuinWorld(0f, 2)) {
        game.Wait(11f);
        Assert.DoesNotContain("Spawn source=ruin", game.Output);
      }
      using (var game = RuinWorld(100f, 2)) {
        game.Anchor(new Vector3(60f, 37.65f, 45f));
        game.Wait(11f);
        Assert.DoesNotContain("Spawn source=ruin", game.Output);
      }
    }

    [Fact]
    public void RuinsAreTheWoodAndStoneHouseLocationsByPrefix() {
      // Names match on a case-insensitive prefix at the start. AbandonedWoodHouse, bare "Stone",
      // null and empty don't match.
      foreach (string name in new[] { "WoodHouse1", "woodhouse13", "WoodFarm1", "WoodVillage1", "StoneHouse3", "StoneTowerRuins04" }) Assert.True(RuinSpawning.IsRuinName(name), name);
      foreach (string name in new[] { null, "", "Crypt2", "TrollCave02", "AbandonedWoodHouse", "Stone" }) Assert.False(RuinSpawning.IsRuinName(name), name);
    }
  }
}
