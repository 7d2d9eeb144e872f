/*
 * Tests tribes: groups with a leader, members and pending invites, whose members may use each
 * other's claimed villagers and anchors. Actions go through Tribes.Apply for an acting
 * TribeMember, which returns a message or throws one. They are called directly, through the panel,
 * or with VC_TribeRequest calls. State lives in the static Tribes.State, is saved per world as
 * JSON under the config path, is checked by Tribes.Validate, and is sent to clients as
 * VC_TribeState.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class TribeTests {
    static readonly Vector3 AnchorSpot = new Vector3(0f, 37.65f, -3f);

    /// <summary>
    /// A peer's player id is read from the playerID field of its character ZDO.
    /// </summary>
    static long PlayerID(ZNetPeer peer) => ZDOMan.instance.GetZDO(peer.m_characterID).GetLong("playerID");
    static TribeMember Member(long id, string name) => new TribeMember { id = id, name = name };
    /// <summary>
    /// Fails the test if Apply does not throw, otherwise returns the refusal message.
    /// </summary>
    static string Refusal(TribeMember actor, string action, string argument = "", long target = 0) =>
      Assert.ThrowsAny<Exception>(() => Tribes.Apply(actor, action, argument, target)).Message;
    /// <summary>
    /// Counts how often a piece of text occurs, by splitting on it and subtracting one.
    /// </summary>
    static int Count(string text, string part) => text.Split(part).Length - 1;

    /// <summary>Bob, a joined remote player, creates a tribe and invites the local player.</summary>
    static void InvitedBy(Game game, string tribe) {
      WorldHost.Rpc("Bob", "VC_TribeRequest", new[] { "create", tribe, "0" });
      // Waiting 0.35 s after each request lets the server handle the create before the invite.
      game.Wait(0.35f);
      WorldHost.Rpc("Bob", "VC_TribeRequest", new[] { "invite", "-", Player.m_localPlayer.GetPlayerID().ToString() });
      game.Wait(0.35f);
    }

    [Fact]
    public void PlayersCreateInviteLeaveAndJoinTribesInTheTribePanel() {
      using var game = new Game();
      ZNetPeer bob = WorldHost.Join("Bob");
      game.Press(KeyCode.Period);
      Assert.True(game.Click("Tribe"));
      // Act types into the named input when one is given, clicks the button, waits 0.3 s and
      // returns the screen text.
      string Act(string button, string name = null) {
        if (name != null) Engine.SetFocusedInput(name);
        Assert.True(game.Click(button));
        game.Wait(0.3f);
        return game.Screen();
      }
      Assert.Contains("Use a tribe name of 2–32 characters.", Act("Create", "X"));
      string screen = Act("Create", "Wolves");
      Assert.Contains("Tribe created.", screen);
      Assert.Contains("Button: Invite: Bob", screen);
      Assert.Contains("Invitation sent; the player can accept in their Tribe tab.", Act("Invite: Bob"));
      // Bob receives a tribe state whose invites list holds his player id.
      Assert.Contains(bob.m_received, call => call.m_method == "VC_TribeState" && call.ToString().Contains("\"invites\":[" + PlayerID(bob) + "]"));
      Assert.Contains("You left the tribe. Shared access has ended.", Act("Leave tribe"));
      InvitedBy(game, "Ravens");
      game.Wait(1f);
      screen = game.Screen();
      Assert.Contains("Center: Tribe invitation from Ravens. Open . > Tribe to accept.", screen);
      Assert.Contains("Button: Decline: Ravens", screen);
      // "ravens" clashes with "Ravens" because the name check ignores case.
      Assert.Contains("That tribe name is already taken.", Act("Create", "ravens"));
      Assert.Contains("Joined Ravens. Villager access is now shared.", Act("Accept invitation: Ravens"));
      Assert.True(Tribes.Share(PlayerID(bob), Player.m_localPlayer.GetPlayerID()));
    }

    [Fact]
    public void TribesComeBackAfterARestartAndAnUnreadableSaveIsNeitherUsedNorOverwritten() {
      using var game = new Game();
      Tribes.Send("create", "Wolves");
      game.Wait(0.1f);
      // The save file is named after the world UID.
      string file = Path.Combine(Paths.ConfigPath, "VillageCompanionTribes", ZNet.instance.GetWorldUID() + ".json");
      Assert.Contains("\"name\": \"Wolves\"", File.ReadAllText(file));
      game.Restart();
      Assert.Equal("Wolves", Tribes.Of(Player.m_localPlayer.GetPlayerID()).name);
      // A tribe with an empty id fails validation. Loading it turns sharing off, and a later
      // create must leave the file unchanged.
      const string broken = "{\"tribes\":[{\"id\":\"\"}]}";
      File.WriteAllText(file, broken);
      game.Restart();
      Assert.Equal("Tribe save could not be loaded; sharing disabled.", Tribes.Feedback);
      Assert.Null(Tribes.Of(Player.m_localPlayer.GetPlayerID()));
      Tribes.Send("create", "Ravens");
      game.Wait(0.5f);
      Assert.Equal(broken, File.ReadAllText(file));
    }

    [Fact]
    public void TribeMatesShareClaimedVillagersTheirInventoriesAndAnchors() {
      using var game = new Game();
      ZNetPeer bob = WorldHost.Join("Bob");
      SummonAnchor anchor = game.Anchor(AnchorSpot);
      // Both the anchor and Sten belong to Bob, so the local player is refused Sten with Bob's
      // name. Ulf is refused because the local player has no anchor of their own.
      anchor.GetComponent<ZNetView>().GetZDO().Set("vc_anchorOwner", PlayerID(bob));
      game.Console("villager spawn Sten");
      Villager sten = Game.Villager("Sten");
      sten.View.GetZDO().Set("vc_claimant", PlayerID(bob)); sten.View.GetZDO().Set("vc_claimantName", "Bob");
      Assert.Contains("Villager claim denied or pending.", game.Console("villager guard"));
      Assert.Contains("Center: This villager belongs to Bob.", game.Screen());
      game.Goto(new Vector3(10f, 37.65f, 0f));
      game.Console("villager spawn Ulf");
      Assert.Contains("Villager claim denied or pending.", game.Console("villager guard"));
      Assert.Contains("Center: Build a summon anchor before claiming villagers.", game.Screen());
      // After joining Bob's tribe, Bob's anchor counts for the local player, so guarding Ulf
      // succeeds and claims Ulf for them.
      InvitedBy(game, "Ravens");
      Tribes.Send("accept", Tribes.State.tribes[0].id);
      game.Wait(0.1f);
      Assert.Contains("Villager: guard", game.Console("villager guard"));
      Assert.Equal(Player.m_localPlayer.GetPlayerID(), Game.Villager("Ulf").View.GetZDO().GetLong("vc_claimant"));
      game.Goto(new Vector3(0f, 37.65f, 0f));
      game.Aim(sten.transform.position + Vector3.up);
      // Hovering Sten shows his inventory as shared, and pressing E opens it.
      Assert.Contains("Inventory · Shared with your tribe", game.Screen());
      game.Press(KeyCode.E);
      Assert.Contains("Sten — Inventory", game.Screen());
    }

    [Fact]
    public void TribeNamesAreTwoToThirtyTwoPlainCharactersAndUnique() {
      // The static store is swapped for an empty one and put back in finally, so other tests keep
      // their state.
      TribeStore saved = Tribes.State;
      try {
        Tribes.State = new TribeStore();
        TribeMember a = Member(1, "A");
        // " X " trims to one character, and 33 characters is over the limit.
        Assert.Equal("Use a tribe name of 2–32 characters.", Refusal(a, "create", " X "));
        Assert.Equal("Use a tribe name of 2–32 characters.", Refusal(a, "create", new string('w', 33)));
        Assert.Equal("Use letters, numbers, spaces, - or _.", Refusal(a, "create", "Wolf!"));
        // Surrounding spaces are trimmed, while letters, digits, inner spaces, hyphens and
        // underscores are kept.
        Assert.Equal("Tribe created.", Tribes.Apply(a, "create", "  Grey Wolves-2_ ", 0));
        Assert.Equal("Grey Wolves-2_", Tribes.Of(1).name);
        Assert.Equal("That tribe name is already taken.", Refusal(Member(2, "B"), "create", "GREY WOLVES-2_"));
        Assert.Equal("You already belong to a tribe.", Refusal(a, "create", "Other"));
        // New members create tribes until 256 exist, so the next create is refused.
        for (int i = 3; Tribes.State.tribes.Count < 256; i++) Tribes.Apply(Member(i, "P"), "create", "T" + i, 0);
        Assert.Equal("World tribe limit reached.", Refusal(Member(999, "Z"), "create", "Last"));
      } finally { Tribes.State = saved; }
    }

    [Fact]
    public void OnlyLeadersInviteOnlinePlayersOutsideTribesAndInvitationsAreAnsweredOnce() {
      using var game = new Game();
      long bobId = PlayerID(WorldHost.Join("Bob")), me = Player.m_localPlayer.GetPlayerID();
      TribeMember a = Member(me, "Player"), b = Member(bobId, "Bob"), carl = Member(77, "Carl");
      Assert.Equal("Create or join a tribe first.", Refusal(a, "invite", "", bobId));
      Tribes.Apply(a, "create", "Wolves", 0);
      Tribes.Apply(carl, "create", "Ravens", 0);
      // Targets refused: id 0, the inviter, Carl who has a tribe, and 12345, who is not online.
      foreach (long target in new[] { 0L, me, 77L, 12345L }) Assert.Equal("Choose an online player who is not in a tribe.", Refusal(a, "invite", "", target));
      Assert.Equal("Invitation sent; the player can accept in their Tribe tab.", Tribes.Apply(a, "invite", "", bobId));
      // Inviting the same player again adds no second entry.
      Tribes.Apply(a, "invite", "", bobId);
      Assert.Single(Tribes.Of(me).invites);
      Tribes.Apply(carl, "invite", "", bobId);
      string wolves = Tribes.Of(me).id, ravens = Tribes.Of(77).id;
      // A declined invitation can't be accepted later. After a fresh Ravens invite, joining Wolves
      // clears it.
      Assert.Equal("Invitation declined.", Tribes.Apply(b, "decline", ravens, 0));
      Assert.Equal("Invitation is no longer available.", Refusal(b, "accept", ravens));
      Tribes.Apply(carl, "invite", "", bobId);
      Assert.Equal("Joined Wolves. Villager access is now shared.", Tribes.Apply(b, "accept", wolves, 0));
      Assert.Empty(Tribes.Of(77).invites);
      Assert.Equal("Only the tribe leader can invite players.", Refusal(b, "invite", "", me));
      Assert.Equal("Unknown tribe action.", Refusal(b, "kick"));
      // When the leader leaves, leadership passes to Bob. When the last member leaves, the tribe
      // is deleted.
      Assert.Equal("You left the tribe. Shared access has ended.", Tribes.Apply(a, "leave", "", 0));
      Assert.Equal(bobId, Tribes.Of(bobId).leader);
      Tribes.Apply(b, "leave", "", 0);
      Assert.DoesNotContain(Tribes.State.tribes, t => t.id == wolves);
      // Bob has a pending Bears invitation but creates Owls, so the accept is refused.
      Tribes.Apply(a, "create", "Bears", 0);
      Tribes.Apply(a, "invite", "", bobId);
      Tribes.Apply(b, "create", "Owls", 0);
      Assert.Equal("Leave your current tribe first.", Refusal(b, "accept", Tribes.Of(me).id));
    }

    /// <summary>
    /// Builds a tribe whose name equals its id and whose listed members are all named "P".
    /// </summary>
    static TribeRecord Tribe(string id, long leader, params long[] members) {
      var tribe = new TribeRecord { id = id, name = id, leader = leader };
      foreach (long member in members) tribe.members.Add(Member(member, "P"));
      return tribe;
    }

    [Fact]
    public void ATribeFileIsRejectedUnlessEveryTribeAndMemberIsWellFormed() {
      // The first store passes. Each bad store breaks one rule: a null store, list or tribe; an
      // empty or duplicate id; null members or invites; a null member; a leader who isn't a
      // member; a zero player id; or one player in two tribes.
      TribeStore Store(params TribeRecord[] tribes) { var store = new TribeStore(); store.tribes.AddRange(tribes); return store; }
      Tribes.Validate(Store(Tribe("a", 1, 1, 2), Tribe("b", 3, 3)));
      TribeRecord noMembers = Tribe("a", 1, 1), noInvites = Tribe("a", 1, 1), nullMember = Tribe("a", 1, 1);
      noMembers.members = null; noInvites.invites = null; nullMember.members.Add(null);
      foreach (TribeStore bad in new[] { null, new TribeStore { tribes = null }, Store((TribeRecord)null), Store(Tribe("", 1, 1)),
          Store(Tribe("a", 1, 1), Tribe("a", 2, 2)), Store(noMembers), Store(noInvites), Store(nullMember), Store(Tribe("a", 5, 1)),
          Store(Tribe("a", 0, 0)), Store(Tribe("a", 1, 1), Tribe("b", 2, 2, 1)) })
        Assert.ThrowsAny<Exception>(() => Tribes.Validate(bad));
    }

    [Fact]
    public void AClientTakesTribeStateOnlyFromTheServerAndAnnouncesEachNewInvitationOnce() {
      using var game = new Game();
      using (SettlementTests.AsClient()) {
        ZNetPeer bob = WorldHost.Join("Bob");
        long server = ZRoutedRpc.instance.GetServerPeerID();
        var store = new TribeStore();
        store.tribes.Add(Tribe("r", 5, 5));
        store.tribes[0].name = "Ravens";
        store.tribes[0].invites.Add(Player.m_localPlayer.GetPlayerID());
        string json = JsonUtility.ToJson(store), notice = "Tribe invitation from Ravens. Open . > Tribe to accept.";
        // State from Bob is ignored. From the server it is applied, the "Hello" feedback survives
        // a later empty one, and the invitation notice shows once despite two copies.
        ZRoutedRpc.instance.Deliver(bob.m_uid, "VC_TribeState", json, "Spoofed");
        Assert.Empty(Tribes.State.tribes);
        ZRoutedRpc.instance.Deliver(server, "VC_TribeState", json, "Hello");
        ZRoutedRpc.instance.Deliver(server, "VC_TribeState", json, "");
        Assert.Equal("Hello", Tribes.Feedback);
        Assert.Equal(1, Count(game.Output, notice));
        // An invalid store is logged and refused, and the previous state is kept.
        ZRoutedRpc.instance.Deliver(server, "VC_TribeState", "{\"tribes\":[{\"id\":\"\"}]}", "");
        Assert.Contains("Tribe state rejected", game.Output);
        Assert.Equal("Ravens", Tribes.State.tribes.Single().name);
      }
    }
  }
}
