/*
 * Checks that villagers come back from a world restart through their ZDO fields and an encoded
 * snapshot, and that the snapshot codec and job restore refuse bad input. The scene tests drive a
 * Game with console commands, Wait and Restart, then read the villager's ZDO keys and inventory.
 * Restart's callback changes the world before the restore reads it. The codec tests build one
 * valid VillagerSave, break a single field or byte, and compare the message that Decode throws.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class SaveTests {
    static readonly Vector3 AnchorSpot = new Vector3(0f, 37.65f, -3f);

    /// <summary>
    /// Returns the first inventory item whose drop prefab has this name, or null when none does, so
    /// the same call checks equip state and proves an item exists.
    /// </summary>
    static ItemDrop.ItemData Item(Villager villager, string prefab) =>
      villager.Human.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);

    [Fact]
    public void AfterARestartEveryVillagerIsBackOnceWithItsClaimClassItemsAndACarriedOneOnTheGround() {
      using var game = new Game();
      game.Anchor(AnchorSpot);
      SettlementTests.Hire(game, "Ulf", "Hauler", new Vector3(0f, 37.65f, 0f));
      game.Console("villager give SwordBronze");
      game.Console("villager give Raspberry");
      game.Goto(new Vector3(10f, 37.65f, 0f));
      game.Console("villager spawn Sten");
      game.Console("villager carry");
      game.Wait(0.5f);
      // Only output written during the restart is searched, so earlier log lines can't count.
      // Splitting on the restore line and subtracting one gives how often Ulf came back, and that
      // must be exactly once.
      int before = game.Output.Length;
      game.Restart();
      string restored = game.Output.Substring(before);
      Assert.Equal(1, restored.Split("Villager restored: name=Ulf").Length - 1);
      Villager ulf = Game.Villager("Ulf"), sten = Game.Villager("Sten");
      ZDO z = ulf.View.GetZDO();
      Assert.Equal(Player.m_localPlayer.GetPlayerID(), z.GetLong("vc_claimant"));
      // The Hauler class chosen in the panel is stored as "haul", while the mode is guard.
      Assert.Equal("haul", z.GetString("vc_class"));
      Assert.Equal("guard", z.GetString("vc_mode"));
      Assert.True(Item(ulf, "SwordBronze").m_equipped);
      Assert.NotNull(Item(ulf, "Raspberry"));
      Assert.True(ulf.CanControl);
      Assert.Equal("guard", sten.View.GetZDO().GetString("vc_mode"));
      // Sten was being carried when the world was saved, yet he comes back standing at ground
      // height with his AI running.
      Assert.InRange(sten.transform.position.y, 37.6f, 38.2f);
      Assert.True(sten.GetComponent<MonsterAI>().enabled);
    }

    [Fact]
    public void ACorruptedSnapshotKeepsTheVillagerButNotItsControlAndIsNotOverwritten() {
      using var game = new Game();
      game.Anchor(AnchorSpot);
      game.Console("villager spawn Ulf");
      game.Console("villager guard");
      const string corrupted = "AgAAAA==";
      // The callback swaps Ulf's stored snapshot for a value the decoder rejects as an unsupported
      // version. Ulf is found by vc_name, which the swap leaves alone.
      game.Restart(() => ZDOMan.instance.GetAllZDOs().Single(z => z.GetString("vc_name", "") == "Ulf").Set(VillagerPersistence.SnapshotKey, corrupted));
      Assert.Contains("Villager restore failed; saved snapshot preserved: System.IO.InvalidDataException: Unsupported villager save version.", game.Output);
      Villager ulf = Game.Villager("Ulf");
      Assert.False(ulf.CanControl);
      // Waiting and then quitting gives any save a chance to run, and the stored text must still
      // be the corrupted value, so a failed restore never writes over it.
      game.Wait(2.5f);
      WorldHost.Quit();
      Assert.Equal(corrupted, ulf.View.GetZDO().GetString(VillagerPersistence.SnapshotKey));
    }

    [Fact]
    public void OnlyUnclaimedVillagersWanderOffAndDespawn() {
      using var game = new Game();
      game.Anchor(AnchorSpot);
      game.Console("villager spawn Sten");
      game.Console("villager guard");
      game.Goto(new Vector3(20f, 37.65f, 0f));
      game.Console("villager spawn Bo");
      game.Goto(new Vector3(300f, 37.65f, 0f));
      var despawn = AccessTools.Method(typeof(BaseAI), "MoveAwayAndDespawn");
      // MoveAwayAndDespawn is private on BaseAI, so it is invoked by reflection with a 0.05
      // duration and false for both villagers. Sten, given the guard command, stays, and Bo,
      // spawned without one, is removed.
      foreach (string name in new[] { "Sten", "Bo" }) despawn.Invoke(Game.Villager(name).GetComponent<MonsterAI>(), new object[] { 0.05f, false });
      game.Wait(0.1f);
      Assert.NotNull(Game.Villager("Sten"));
      Assert.Null(Game.Villager("Bo"));
    }

    /// <summary>
    /// The smallest save that passes: two items, item 0 equipped and 3 of cargo on item 1. Each
    /// rejection case below breaks exactly one rule against these counts.
    /// </summary>
    static VillagerSave Valid() {
      var save = new VillagerSave { Name = "Ulf", ItemCount = 2, Inventory = new byte[] { 1, 2, 3 } };
      save.Equipped.Add(0); save.Cargo[1] = 3;
      return save;
    }

    static string Rejection(Action<VillagerSave> change) {
      VillagerSave save = Valid(); change(save);
      return Rejection(VillagerSaveCodec.Encode(save));
    }

    /// <summary>
    /// Fails the test if Decode does not throw, otherwise returns the thrown message.
    /// </summary>
    static string Rejection(string encoded) => Assert.ThrowsAny<Exception>(() => VillagerSaveCodec.Decode(encoded)).Message;

    /// <summary>
    /// Decodes the valid encoded save from base64, lets the caller edit the raw bytes, and encodes
    /// the result again, so damage below the field level can be tested.
    /// </summary>
    static string Bytes(Func<byte[], byte[]> change) => Convert.ToBase64String(change(Convert.FromBase64String(VillagerSaveCodec.Encode(Valid()))));

    [Fact]
    public void SnapshotDecodingRejectsDamagedOrOutOfRangeData() {
      VillagerSave back = VillagerSaveCodec.Decode(VillagerSaveCodec.Encode(Valid()));
      Assert.Equal("Ulf", back.Name); Assert.Equal(3, back.Cargo[1]); Assert.Equal(new byte[] { 1, 2, 3 }, back.Inventory);
      Assert.Equal("Invalid villager position.", Rejection(s => s.Home = new Vector3(float.NaN, 0f, 0f)));
      Assert.Equal("Invalid villager position.", Rejection(s => s.Area.Add(Vector3.positiveInfinity)));
      // A route of 65 points and an item count of 257 are both over their length limits.
      Assert.Equal("Invalid villager save length.", Rejection(s => s.Route.AddRange(new Vector3[65])));
      Assert.Equal("Invalid villager save length.", Rejection(s => s.ItemCount = 257));
      Assert.Equal("Invalid brush radius.", Rejection(s => s.BrushRadius = float.NaN));
      // With ItemCount 2 the valid indexes are 0 and 1, so equipping index 2 fails, and so does
      // listing starter index 1 twice.
      Assert.Equal("Invalid villager item index.", Rejection(s => s.Equipped.Add(2)));
      Assert.Equal("Invalid villager item index.", Rejection(s => { s.Starters.Add(1); s.Starters.Add(1); }));
      Assert.Equal("Invalid manual weapon.", Rejection(s => s.ManualWeapon = 2));
      Assert.Equal("Invalid manual weapon.", Rejection(s => s.ManualWeapon = -2));
      // A cargo amount of 0 is refused, and so is cargo on index 2, which is outside the two
      // items.
      Assert.Equal("Invalid saved cargo.", Rejection(s => s.Cargo[0] = 0));
      Assert.Equal("Invalid saved cargo.", Rejection(s => s.Cargo[2] = 1));
      // A first byte of 2 is read as an unknown version, one extra byte is reported as trailing
      // data, and a missing last byte ends the read with EndOfStreamException.
      Assert.Equal("Unsupported villager save version.", Rejection(Bytes(b => { b[0] = 2; return b; })));
      Assert.Equal("Trailing villager save data.", Rejection(Bytes(b => b.Concat(new byte[] { 0 }).ToArray())));
      Assert.IsType<EndOfStreamException>(Assert.ThrowsAny<Exception>(() => VillagerSaveCodec.Decode(Bytes(b => b.Take(b.Length - 1).ToArray()))));
      // A null string and one of 2,097,156 characters (2 × 1024 × 1024 + 4) both give the
      // too-large message.
      Assert.Equal("Villager save is too large.", Rejection((string)null));
      Assert.Equal("Villager save is too large.", Rejection(new string('A', 2 * 1024 * 1024 + 4)));
    }

    [Fact]
    public void RestoredJobsFallBackToGuardWhenTheyCannotResumeAndNeverStayCarried() {
      using var game = new Game();
      game.Console("villager spawn Sten");
      Villager sten = Game.Villager("Sten");
      ZDO z = sten.View.GetZDO();
      // Mode restores a save holding only a name, a mode and optionally one area point, then reads
      // back the mode the restore wrote to the ZDO.
      string Mode(string mode, bool area = false) {
        var save = new VillagerSave { Name = "Sten", Mode = mode };
        if (area) save.Area.Add(Vector3.zero);
        sten.RestoreJob(save);
        return z.GetString("vc_mode");
      }
      // Without an area or a saved job target, every working mode falls back to guard.
      foreach (string mode in new[] { "gather", "mine", "haul", "farm", "animal", "patrol" }) Assert.Equal("guard", Mode(mode));
      // Haul, farm and animal resume as soon as the save holds one area point.
      foreach (string mode in new[] { "haul", "farm", "animal" }) Assert.Equal(mode, Mode(mode, area: true));
      Assert.Equal("follow", Mode("follow"));
      // Gather and mine resume only once the ZDO holds a hut token and a mine ID.
      z.Set("vc_gatherHutToken", "hut"); z.Set("vc_mineID", new ZDOID(1L, 2u));
      Assert.Equal("gather", Mode("gather"));
      Assert.Equal("mine", Mode("mine"));
      // Sten is raised to height 45 before the carry mode is restored. The mode falls back to
      // guard, and the home is written at 37.85 height rather than 45.
      sten.transform.position = new Vector3(3f, 45f, 3f);
      Assert.Equal("guard", Mode("carry"));
      Assert.Equal(37.85f, z.GetVec3("vc_home", Vector3.zero).y, 3);
      // Waypoint 7 in a 3-point route (indexes 0 to 2) is brought down to the last index, 2.
      var route = new VillagerSave { Name = "Sten", Waypoint = 7 };
      route.Route.AddRange(new[] { Vector3.zero, Vector3.one, Vector3.up });
      sten.RestoreJob(route);
      Assert.Contains("routePoints=3 waypoint=2", sten.State());
    }
  }
}
