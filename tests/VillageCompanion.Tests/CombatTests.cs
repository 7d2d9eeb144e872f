/*
 * Drives guard villagers through whole combat scenes in a loaded world and checks the results
 * through the text log, component state and network data. Guard builds each scene the same way: it
 * writes a config with GuardRadius 1, places the anchor, spawns and guards Sten and hands over
 * gifts by console. Spawn puts a creature in front of the player. WaitFor then polls the log until
 * an expected line shows or a time limit passes. Each test disposes its Game when its using block
 * ends.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class CombatTests {
    static readonly Vector3 AnchorSpot = new Vector3(0f, 37.65f, -3f);

    /// <summary>A world with an anchor and Sten guarding 3 m in front of the player; wander radius 1 m.</summary>
    static (Game, Villager) Guard(params string[] gifts) {
      // The config file is written in the beforeLoad callback, ahead of the spawn and guard
      // commands, so GuardRadius = 1 is in place for them.
      var game = new Game(beforeLoad: config => {
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "local.valheim.villagecompanion.cfg"), "[Villager]\nGuardRadius = 1\n");
      });
      game.Anchor(AnchorSpot);
      game.Console("villager spawn Sten");
      game.Console("villager guard");
      foreach (string gift in gifts) game.Console("villager give " + gift);
      return (game, Game.Villager("Sten"));
    }

    /// <summary>Spawns a creature 3 m in front of the player standing at the point.</summary>
    static Character Spawn(Game game, string prefab, Vector3 from) {
      game.Goto(from);
      game.Console("spawn " + prefab);
      // The player moves first because the spawn command places the creature in front of the
      // player. Last takes the final character in the list whose name starts with the prefab.
      return Character.GetAllCharacters().Last(c => c.name.StartsWith(prefab));
    }

    static bool WaitFor(Game game, string text, float seconds) {
      // Polls in 0.05 s steps until the text appears or the time runs out, so 3 s allows at most
      // 60 waits. The return repeats the check, so a line that arrives on the last step still
      // counts.
      for (; seconds > 0f && !game.Output.Contains(text); seconds -= 0.05f) game.Wait(0.05f);
      return game.Output.Contains(text);
    }

    /// <summary>
    /// First throws when the villager carries no item of that prefab, so a failed gift fails here
    /// rather than surfacing later as a null.
    /// </summary>
    static ItemDrop.ItemData Item(Villager villager, string prefab) =>
      villager.Human.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);

    [Fact]
    public void BowGuardShootsAHostileWithoutDrawUsingArrowsOrWearingTheBow() {
      var (game, sten) = Guard("Bow", "ArrowWood");
      using (game) {
        ItemDrop.ItemData bow = Item(sten, "Bow"), arrows = Item(sten, "ArrowWood");
        Character wolf = Spawn(game, "Wolf", new Vector3(0f, 37.65f, 9f));
        // The player steps back to z −70, far from the wolf at z 9, before the wait starts.
        game.Goto(new Vector3(0f, 37.65f, -70f));
        Assert.True(WaitFor(game, "Bow defense fired: villager=Sten target=$enemy_wolf", 3f));
        Assert.Contains("Bow defense target=$enemy_wolf villager=Sten", game.Output);
        Assert.False(sten.Human.GetCurrentAttack().m_bowDraw);
        game.Wait(0.5f);
        // Expected health is 80 − 0.7 × 44 = 49.2, checked to three decimals half a second after
        // the shot.
        Assert.Equal(80f - 0.7f * 44f, wolf.GetHealth(), 3);
        game.Wait(6f);
        // Unity's overloaded == reports a destroyed object as null, so this passes once the wolf
        // is gone. Its meat drop is checked next.
        Assert.True(wolf == null);
        Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_shared.m_name == "$item_wolfmeat");
        // The arrow stack ends at 1 and is still in Sten's inventory, and the bow keeps full
        // durability.
        Assert.Equal(1, arrows.m_stack);
        Assert.True(sten.Human.GetInventory().ContainsItem(arrows));
        Assert.Equal(bow.GetMaxDurability(), bow.m_durability);
      }
    }

    [Fact]
    public void BowGuardWithNothingToShootWalksBackToItsPatrolPoints() {
      var (game, sten) = Guard("Bow", "ArrowWood");
      using (game) {
        // The drag from x −3 to x 2 at z 8 paints the Defend points. Each Contains checks one line
        // alone, so waypoints 1 and 0 may appear in either order within the 5 s log.
        MenuTests.Order(game, "Class orders", sten);
        game.Click("Defend");
        game.Aim(new Vector3(-3f, 37.65f, 8f));
        Input.Hold(KeyCode.Mouse0);
        game.Aim(new Vector3(2f, 37.65f, 8f));
        Input.Release(KeyCode.Mouse0);
        string log = game.Do(() => { }, 5f);
        Assert.Contains("Bow recovery started: villager=Sten", log);
        Assert.Contains("Patrol waypoint=1 name=Sten", log);
        Assert.Contains("Patrol waypoint=0 name=Sten", log);
      }
    }

    [Fact]
    public void GuardsFightBackForEachOtherAndAlertTheirOwnersPeer() {
      var (game, sten) = Guard();
      using (game) {
        // Bo stands 6 m to one side with a bow and arrows and Ulf 6 m to the other side. Ulf's
        // network object is then handed to the joined peer, so that peer owns it when the skeleton
        // arrives.
        game.Goto(new Vector3(6f, 37.65f, -5f));
        game.Console("villager spawn Bo");
        game.Console("villager guard");
        game.Console("villager give Bow");
        game.Console("villager give ArrowWood");
        game.Goto(new Vector3(-6f, 37.65f, -5f));
        game.Console("villager spawn Ulf");
        game.Console("villager guard");
        ZNetPeer peer = WorldHost.Join("Ragna");
        Game.Villager("Ulf").View.GetZDO().SetOwner(peer.m_uid);
        Character skeleton = Spawn(game, "Skeleton", new Vector3(0f, 37.65f, 14f));
        game.Goto(new Vector3(0f, 37.65f, -70f));
        // Within 8 s Sten must take a hit. By then Bo must have answered with a retaliation shot,
        // not the ordinary defense shot, without being hit itself.
        Assert.True(WaitFor(game, "DEFENSE DAMAGE npc=Sten", 8f));
        string log = game.Output;
        Assert.Contains("Bow retaliation target=$enemy_skeleton", log);
        Assert.DoesNotContain("DEFENSE DAMAGE npc=Bo", log);
        Assert.DoesNotContain("Bow defense target=$enemy_skeleton", log);
        Assert.Equal(skeleton, sten.GetComponent<MonsterAI>().GetTargetCreature());
        // Single fails on zero alerts or on more than one, so the peer gets exactly one
        // VC_DefenseAlert carrying Sten's and the skeleton's ids in that order.
        ZRoutedRpc.RoutedCall alert = peer.m_received.Single(call => call.m_method == "VC_DefenseAlert");
        Assert.Equal(new object[] { sten.Human.GetZDOID(), skeleton.GetZDOID() }, alert.m_parameters);
      }
    }

    [Fact]
    public void ArmourOfTheFourSlotsReducesHitsOnAVillager() {
      string[] armour = { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" };
      var (game, sten) = Guard(armour);
      using (game) {
        // E opens Sten's inventory window and each armour piece goes through the container grid
        // with the flag true. Tab then closes the window, and the four pieces must sum to body
        // armour 19.
        game.Aim(sten.transform.position + Vector3.up);
        game.Press(KeyCode.E);
        foreach (string piece in armour) game.Item("container", piece, true);
        game.Press(KeyCode.Tab);
        Assert.Equal(19f, sten.Human.GetBodyArmor());
        Spawn(game, "Troll", new Vector3(0f, 37.65f, 0f));
        game.Goto(new Vector3(0f, 37.65f, -70f));
        Assert.True(WaitFor(game, "DEFENSE DAMAGE npc=Sten", 6f));
        // The expected damage comes from the game's own HitData.ApplyArmor on a 50 blunt hit at
        // armour 19. The logged line must carry that value, health 200 and the troll as attacker.
        var punch = new HitData();
        punch.m_damage.m_blunt = 50f;
        punch.ApplyArmor(19f);
        Assert.Contains("DEFENSE DAMAGE npc=Sten healthBefore=200 damageBeforeFinalScale=" + punch.GetTotalDamage() + " armor=19 attacker=$enemy_troll", game.Output);
      }
    }

    [Fact]
    public void ArrowsAreAimedOnALowArcAndHeldWithoutALineOfSight() {
      var (game, sten) = Guard("Bow", "ArrowWood");
      using (game) {
        game.Console("villager spawn Bo");
        Villager bo = Game.Villager("Bo");
        Character boar = Spawn(game, "Boar", new Vector3(0f, 37.65f, 0f));
        // All three AIs are switched off and movement is zeroed, so the positions set below hold
        // while shots are measured.
        foreach (Behaviour ai in new Behaviour[] { sten.GetComponent<MonsterAI>(), bo.GetComponent<MonsterAI>(), boar.GetComponent<MonsterAI>() }) ai.enabled = false;
        boar.SetMoveDir(Vector3.zero); bo.Human.SetMoveDir(Vector3.zero);
        game.Goto(new Vector3(0f, 37.65f, -70f));
        Vector3 at = sten.transform.position;
        sten.GetComponent<MonsterAI>().SetTarget(boar);
        ItemDrop.ItemData bow = sten.Human.GetCurrentWeapon();
        foreach (float distance in new[] { 25f, 800f }) {
          boar.transform.position = at + new Vector3(4f, 0f, distance);
          // Each pass builds a fresh Attack from the bow, starts it and spends ammo through
          // reflection, then reads the spawn point and aim direction. Invoke writes the two out
          // arguments back into the shot array.
          Attack attack = bow.m_shared.m_attack.Clone();
          attack.Start(sten.Human, null, null, null, null, bow, null, 0f, 1f);
          AccessTools.Method(typeof(Attack), "UseAmmo").Invoke(attack, new object[] { null });
          object[] shot = { Vector3.zero, Vector3.zero };
          AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint").Invoke(attack, shot);
          Vector3 from = (Vector3)shot[0], aim = (Vector3)shot[1], target = boar.GetCenterPoint();
          // At 800 m the aim must equal Sten's normalized look direction within 1e-4.
          if (distance > 700f) { Assert.True(Vector3.Distance(sten.Human.GetLookDir().normalized, aim) < 1e-4f); continue; }
          // At 25 m the flight time is horizontal distance divided by 60 times the horizontal
          // length of aim. The height from.y + 60·aim.y·t − 2.5·t² must reach the target centre to
          // two decimals, and aim.y stays within ±0.1.
          float time = new Vector2(target.x - from.x, target.z - from.z).magnitude / (60f * new Vector2(aim.x, aim.z).magnitude);
          Assert.Equal(target.y, from.y + 60f * aim.y * time - 2.5f * time * time, 2);
          Assert.InRange(aim.y, -0.1f, 0.1f);
        }
        // Bo stands 6 m out, directly between Sten and the boar at 12 m, so ClearShot is false.
        // The attack still starts, yet the boar's health stays at 10. Moving Bo 3 m sideways
        // clears the line, and the next shot removes the boar.
        boar.transform.position = at + new Vector3(0f, 0f, 12f);
        bo.transform.position = at + new Vector3(0f, 0f, 6f);
        Assert.False(VillagerBowDefense.ClearShot(sten.Human, boar, sten.Human.GetEyePoint()));
        Assert.True(sten.Human.StartAttack(boar, false));
        game.Wait(1f);
        Assert.Equal(10f, boar.GetHealth());
        bo.transform.position = at + new Vector3(3f, 0f, 6f);
        Assert.True(VillagerBowDefense.ClearShot(sten.Human, boar, sten.Human.GetEyePoint()));
        Assert.True(sten.Human.StartAttack(boar, false));
        game.Wait(1f);
        Assert.True(boar == null);
      }
    }

    [Fact]
    public void MeleeGuardsAcquireWithin10MetresAndGiveUpBeyond20FromTheirSpot() {
      var (game, sten) = Guard();
      using (game) {
        // The troll positions below are measured from the vc_home vector on Sten's network data.
        Vector3 spot = sten.View.GetZDO().GetVec3("vc_home", Vector3.zero);
        Character troll = Spawn(game, "Troll", new Vector3(0f, 37.65f, 13f));
        troll.GetComponent<MonsterAI>().enabled = false;
        troll.SetMoveDir(Vector3.zero);
        game.Goto(new Vector3(0f, 37.65f, -25f));
        MonsterAI ai = sten.GetComponent<MonsterAI>();
        // SetAlerted is called through reflection to put Sten on alert without a visible threat.
        AccessTools.Method(typeof(BaseAI), "SetAlerted").Invoke(ai, new object[] { true });
        // The troll is ignored at 13 m and taken as target at 7 m. It is kept at 18 m and dropped
        // within 0.2 s at 23 m, bracketing the distances in the test name.
        troll.transform.position = spot + new Vector3(0f, 0f, 13f);
        game.Wait(2f);
        Assert.Null(ai.GetTargetCreature());
        troll.transform.position = spot + new Vector3(0f, 0f, 7f);
        game.Wait(3f);
        Assert.Equal(troll, ai.GetTargetCreature());
        // Damage must be a whole number of 0.85 × 12 = 10.2 hits taken from 600. For example,
        // health 579.6 gives (600 − 579.6) / 10.2 = 2 hits.
        float hits = (600f - troll.GetHealth()) / (0.85f * 12f);
        Assert.True(hits >= 1f);
        Assert.Equal(Mathf.Round(hits), hits, 2);
        troll.transform.position = spot + new Vector3(0f, 0f, 18f);
        game.Wait(2f);
        Assert.Equal(troll, ai.GetTargetCreature());
        troll.transform.position = spot + new Vector3(0f, 0f, 23f);
        game.Wait(0.2f);
        Assert.Null(ai.GetTargetCreature());
      }
    }
  }
}
