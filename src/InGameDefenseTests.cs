/*
 * Runs a one-shot, in-game defense scenario for villager guards in a world named VillagerFlatTest,
 * driven entirely by the Start coroutine. Start waits for the game to load, then clears and levels
 * the ground around a fixed origin and builds a short wall. It spawns four claimed guards: two bow
 * archers on floors behind the wall and two armored spear fighters on the ground in front of it.
 * It also spawns a row of trolls or skeletons and runs staged checks, then releases the enemies
 * and watches the fight for up to 180 seconds, logging through Plugin.Instance.Log. Each stage has
 * its own try block between waits, and failures from the wall-building stage onward call Cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VillageCompanion
{
    public sealed class InGameDefenseTests : MonoBehaviour
    {
        /// <summary>
        /// Every object spawned for the scenario, guards included; Cleanup destroys these on the
        /// error path, while the success path leaves them in the world.
        /// </summary>
        readonly List<GameObject> fixtures = new List<GameObject>();
        /// <summary>
        /// Parallel to stations: guards[i] defends stations[i], and indices 0 and 1 are the
        /// archers, 2 and 3 the spear fighters.
        /// </summary>
        readonly List<Villager> guards = new List<Villager>();
        readonly List<Vector3> stations = new List<Vector3>();
        /// <summary>
        /// Enemies in spawn order; troll and secondTroll alias entries 0 and 1 whichever prefab was
        /// chosen, and in the skeleton run entry 0 becomes the forced archer.
        /// </summary>
        readonly List<Character> enemies = new List<Character>();
        Character troll, secondTroll;
        string enemyPrefab;
        int enemyCount;
        static bool IsBow(ItemDrop.ItemData item) { return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow; }
        static bool IsNativeBow(GameObject item) { return item != null && item.GetComponent<ItemDrop>() != null && item.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow; }
        float initialEnemyHealth;
        /// <summary>
        /// Reset to zero just before enemies spawn; the final result counts as a kill of all
        /// enemies only when it equals enemyCount.
        /// </summary>
        internal static int TrollDeaths;
        Vector3 origin, playerPosition;
        /// <summary>
        /// Set once the player has been placed on the observation floor, telling Cleanup that
        /// playerPosition is valid to return to.
        /// </summary>
        bool moved;
        /// <summary>
        /// These three hold the player's god mode and the environment's debug time settings from
        /// before the test, written back at the end or in Cleanup.
        /// </summary>
        bool originalGod;
        bool originalDebugTimeOfDay;
        float originalDebugTime;

        /// <summary>
        /// Every spawned object is tagged with the vc_defenseTest ZDO flag, which lets a later run
        /// find and destroy leftovers from an earlier one.
        /// </summary>
        GameObject Spawn(string name, Vector3 p)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) throw new Exception("Missing prefab " + name);
            GameObject go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity);
            fixtures.Add(go); go.GetComponent<ZNetView>().GetZDO().Set("vc_defenseTest", true); return go;
        }

        /// <summary>
        /// Spawns a building piece credited to the local player, with support and roof wear
        /// switched off when it has WearNTear.
        /// </summary>
        GameObject Piece(string name, Vector3 p, bool upright)
        {
            GameObject go = Spawn(name, p);
            Piece piece = go.GetComponent<Piece>();
            piece.SetCreator(Player.m_localPlayer.GetPlayerID(), new Splatform.PlatformUserID());
            WearNTear wear = go.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_noSupportWear = true;
                wear.m_noRoofWear = true;
            }
            // Moves the object so its combined renderer bounds sit centred on p horizontally with
            // their bottom at p.y; e.g. if the bounds bottom is 0.5 below p the object rises 0.5.
            // The ZDO position is then updated to match the moved transform.
            if (upright)
            {
                Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
                go.transform.position += new Vector3(p.x - bounds.center.x, p.y - bounds.min.y, p.z - bounds.center.z);
                go.GetComponent<ZNetView>().GetZDO().SetPosition(go.transform.position);
            }
            return go;
        }

        bool Site()
        {
            foreach (float ring in new[] { 20f, 30f, 45f, 60f, 75f })
            {
                for (int a = 0; a < 24; a++)
                {
                    Vector3 center = Player.m_localPlayer.transform.position +
                        Quaternion.Euler(0f, a * 15f, 0f) * Vector3.forward * ring;
                    float y;
                    ZoneSystem.instance.GetGroundHeight(center, out y);
                    center.y = y + 0.05f;
                    bool clear = y > 31f;
                    for (int x = -6; x <= 6; x += 3)
                    for (int z = -2; z <= 4; z += 3)
                    {
                        Vector3 probe = center + new Vector3(x, 0f, z);
                        float py;
                        ZoneSystem.instance.GetGroundHeight(probe, out py);
                        if (Math.Abs(py - y) > 1.5f) clear = false;
                        foreach (Collider hit in Physics.OverlapSphere(
                            new Vector3(probe.x, py + 1f, probe.z), 1f, ~0, QueryTriggerInteraction.Ignore))
                            if (hit.GetComponentInParent<Heightmap>() == null &&
                                hit.GetComponentInParent<Pickable>() == null) clear = false;
                    }
                    if (clear) { origin = center; return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Both the transform and the Rigidbody are set and velocity zeroed, so physics does not
        /// carry the player back or keep any prior motion.
        /// </summary>
        void PlayerAt(Vector3 p)
        {
            Player.m_localPlayer.transform.position = p;
            Rigidbody body = Player.m_localPlayer.GetComponent<Rigidbody>();
            body.position = p; body.linearVelocity = Vector3.zero;
        }

        /// <summary>
        /// Adds one item by prefab name, finds it by its drop prefab name and equips it through
        /// VillagerInventory.RightClick; throws if it cannot be found or ends up unequipped.
        /// </summary>
        void Equip(Villager v, string name)
        {
            Inventory inv = v.Human.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab(name), 1);
            ItemDrop.ItemData item = inv.GetAllItems().Find(d => d.m_dropPrefab != null && d.m_dropPrefab.name == name);
            if (item == null) throw new Exception("Missing equipment " + name);
            v.GetComponent<VillagerInventory>().RightClick(item);
            if (!item.m_equipped) throw new Exception("Not equipped " + name);
        }

        bool EnemyHasBow(Character enemy)
        {
            Humanoid humanoid = enemy as Humanoid;
            return humanoid != null && humanoid.GetInventory().GetAllItems().Exists(IsBow);
        }

        /// <summary>
        /// Skeleton runs only: gathers the Skeleton prefab's default, random-weapon and random-set
        /// items, takes the first bow, and replaces enemies[0]'s whole inventory with that bow,
        /// equipped. This guarantees the later retaliation check has a ranged attacker.
        /// </summary>
        void EnsureSkeletonArcher()
        {
            if (enemyPrefab != "Skeleton") return;
            Humanoid source = ZNetScene.instance.GetPrefab("Skeleton").GetComponent<Humanoid>();
            List<GameObject> items = new List<GameObject>();
            if (source.m_defaultItems != null) items.AddRange(source.m_defaultItems);
            if (source.m_randomWeapon != null) items.AddRange(source.m_randomWeapon);
            if (source.m_randomSets != null) foreach (Humanoid.ItemSet set in source.m_randomSets) if (set.m_items != null) items.AddRange(set.m_items);
            GameObject bow = items.Find(IsNativeBow); if (bow == null) throw new Exception("Native skeleton bow missing");
            Humanoid archer = (Humanoid)enemies[0]; archer.GetInventory().RemoveAll(); archer.GetInventory().AddItem(bow, 1);
            archer.EquipItem(archer.GetInventory().GetAllItems()[0], false);
            Plugin.Instance.Log("DEFENSE TEST forced one native skeleton archer to verify retaliation");
        }

        static bool IsAliveVillager(Villager v) { return v != null && !v.Human.IsDead(); }
        static bool IsAliveEnemy(Character e) { return e != null && !e.IsDead(); }

        /// <summary>
        /// Waits are polled once a second until the player, the network scene and the VC_Villager
        /// prefab all exist.
        /// </summary>
        IEnumerator Start()
        {
            while (Player.m_localPlayer == null || ZNetScene.instance == null ||
                ZNetScene.instance.GetPrefab("VC_Villager") == null) yield return new WaitForSeconds(1f);
            if (ZNet.instance.GetWorldName() != "VillagerFlatTest") yield break;
            // The stored RunDefenseTests setting is written back as false and saved before the
            // scenario starts.
            Plugin.Instance.Config.Bind("Diagnostics", "RunDefenseTests", false,
                "One-time wall archers versus troll test in VillagerFlatTest.").Value = false;
            Plugin.Instance.Config.Save();
            yield return new WaitForSeconds(6f);
            // Each stage is its own try block because C# forbids yield return inside a try that
            // has a catch clause.
            try
            {
                enemyPrefab = Plugin.Instance.Config.Bind("Diagnostics", "DefenseEnemy", "Troll",
                    "Defense test enemy: Troll or Skeleton.").Value == "Skeleton" ? "Skeleton" : "Troll";
                // Any DefenseEnemy value other than exactly Skeleton falls back to Troll, giving
                // six skeletons or two trolls.
                enemyCount = enemyPrefab == "Skeleton" ? 6 : 2;
                originalGod = Player.m_localPlayer.InGodMode(); Player.m_localPlayer.SetGodMode(true);
                origin = new Vector3(-262.46f, 37.65f, -44.93f); PlayerAt(origin + Vector3.up * 2f);
            }
            catch (Exception ex) { Plugin.Instance.Log("DEFENSE TEST ERROR " + ex); yield break; }
            yield return new WaitForSeconds(8f);
            try
            {
                originalDebugTimeOfDay = EnvMan.instance.m_debugTimeOfDay; originalDebugTime = EnvMan.instance.m_debugTime;
                EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
                // Items in the local player's tombstones within 35 units are cloned into the
                // player's inventory. An item is removed from the tombstone only if the add
                // succeeded. The loop walks a copy because RemoveItem changes the list.
                foreach (TombStone tomb in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                    if (Vector3.Distance(tomb.transform.position, origin) < 35f && (long)AccessTools.Method(typeof(TombStone), "GetOwner").Invoke(tomb, null) == Player.m_localPlayer.GetPlayerID())
                    {
                        Inventory box = tomb.GetComponent<Container>().GetInventory();
                        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(box.GetAllItems()))
                            if (Player.m_localPlayer.GetInventory().AddItem(item.Clone())) box.RemoveItem(item);
                        Plugin.Instance.Log("DEFENSE TEST recovered observer inventory from test tombstone");
                    }
                // Removes tagged leftovers from a previous run, limited to views this client owns.
                // It then removes every untamed non-player character within 35 units of the
                // origin.
                foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    if (view != null && view.IsValid() && view.IsOwner() && view.GetZDO().GetBool("vc_defenseTest", false)) ZNetScene.instance.Destroy(view.gameObject);
                foreach (Character c in Character.GetAllCharacters().ToArray())
                    if (!(c is Player) && !c.IsTamed() && Vector3.Distance(c.transform.position, origin) < 35f) ZNetScene.instance.Destroy(c.gameObject);
                // Because the holder object is inactive, the added TerrainOp's own component logic
                // does not run and only its settings are used. They level a 30-unit square and
                // paint it dirt, applied through TerrainComp.DoOperation to every heightmap within
                // 44 units.
                GameObject op = new GameObject("Flat test terrain operation"); op.SetActive(false); op.transform.position = origin;
                TerrainOp t = op.AddComponent<TerrainOp>(); t.m_settings = new TerrainOp.Settings();
                t.m_settings.m_level = true; t.m_settings.m_levelRadius = 30f; t.m_settings.m_square = true;
                t.m_settings.m_paintCleared = true; t.m_settings.m_paintRadius = 30f; t.m_settings.m_paintType = TerrainModifier.PaintType.Dirt; t.m_settings.m_paintStrength = 1f;
                List<Heightmap> heightmaps = new List<Heightmap>(); Heightmap.FindHeightmap(origin, 44f, heightmaps);
                foreach (Heightmap h in heightmaps) AccessTools.Method(typeof(TerrainComp), "DoOperation").Invoke(h.GetAndCreateTerrainCompiler(), new object[] { origin, Vector3.forward, t.m_settings });
                // Trees, destructibles and pickables within 40 units are removed, skipping
                // anything that is also a Character.
                foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    if (view != null && view.IsValid() && view.IsOwner() && Vector3.Distance(view.transform.position, origin) < 40f &&
                        (view.GetComponent<TreeBase>() != null || view.GetComponent<Destructible>() != null || view.GetComponent<Pickable>() != null) &&
                        view.GetComponent<Character>() == null) ZNetScene.instance.Destroy(view.gameObject);
                // The default observation point is one unit above the test floor built later at
                // height 4, nine units behind the wall. An existing non-test wood_floor within 20
                // units horizontally (squared distance under 400) and under origin.y + 20 replaces
                // it only if it puts the player higher, so the highest such floor wins.
                playerPosition = origin + new Vector3(0f, 5f, -9f);
                foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                {
                    ZNetView view = piece.GetComponent<ZNetView>(); Vector3 p = piece.transform.position; Vector3 offset = p - origin; offset.y = 0f;
                    if (piece.name.StartsWith("wood_floor") && view != null && view.IsValid() && !view.GetZDO().GetBool("vc_defenseTest", false) && offset.sqrMagnitude < 400f && p.y + 1f > playerPosition.y && p.y < origin.y + 20f)
                        playerPosition = p + Vector3.up;
                }
            }
            catch (Exception ex) { Plugin.Instance.Log("DEFENSE TEST ERROR " + ex); yield break; }
            yield return new WaitForSeconds(4f);
            try
            {
                // Samples ground height on an 11 by 11 grid, every 5 units across plus or minus
                // 25, and logs the range as a check of the levelling.
                float minGround = 999f, maxGround = -999f;
                for (int dx = -25; dx <= 25; dx += 5)
                    for (int dz = -25; dz <= 25; dz += 5)
                    {
                        float groundY;
                        ZoneSystem.instance.GetGroundHeight(origin + new Vector3(dx, 0f, dz), out groundY);
                        minGround = Mathf.Min(minGround, groundY); maxGround = Mathf.Max(maxGround, groundY);
                    }
                Plugin.Instance.Log("FLAT ARENA height range=" + minGround + ".." + maxGround);
                Plugin.Instance.Log("DEFENSE TEST site=" + origin + " spear prefab=" +
                    (ObjectDB.instance.GetItemPrefab("SpearBronze") != null ? "SpearBronze" : "missing"));
                // Five wall pieces at x offsets -4, -2, 0, 2 and 4, each with a floor two units up
                // and one unit behind, standing on the player side at z = -1.
                for (int dx = -4; dx <= 4; dx += 2)
                {
                    Piece("woodwall", origin + new Vector3(dx, 0f, 0f), true);
                    Piece("wood_floor", origin + new Vector3(dx, 2f, -1f), false);
                }
                // Stations: guards 0 and 1 at (-2, 2.3, -1) and (2, 2.3, -1) on the floors, guards
                // 2 and 3 at (-2, 0.1, 4) and (2, 0.1, 4) on the ground on the enemy side.
                for (int a = 0; a < 4; a++)
                {
                    Vector3 p = origin + (a < 2 ? new Vector3(-2 + a * 4, 2.3f, -1f) :
                        a == 2 ? new Vector3(-2, 0.1f, 4f) : new Vector3(2, 0.1f, 4f));
                    Villager guard = Plugin.Instance.SpawnAt(p, "wall defense test");
                    fixtures.Add(guard.gameObject);
                    guard.View.GetZDO().Set("vc_defenseTest", true);
                    if (!guard.TryClaim(Player.m_localPlayer)) throw new Exception("Claim failed");
                    // Guard AI stays off until equipment and defense stations are assigned in the
                    // next stage.
                    guard.GetComponent<MonsterAI>().enabled = false;
                    guards.Add(guard);
                    stations.Add(p);
                }
                Piece("wood_floor", origin + new Vector3(0f, 4f, -9f), false);
                PlayerAt(playerPosition);
                // Turns the player to face +Z, toward the wall and the enemies, with a 15 degree
                // look pitch. The private look fields are set by reflection so the character's own
                // look state agrees with the transform.
                Player.m_localPlayer.transform.rotation = Quaternion.identity;
                Player.m_localPlayer.GetComponent<Rigidbody>().rotation = Quaternion.identity;
                AccessTools.Field(typeof(Character), "m_lookYaw").SetValue(Player.m_localPlayer, Quaternion.identity);
                AccessTools.Field(typeof(Character), "m_lookDir").SetValue(Player.m_localPlayer, Vector3.forward);
                AccessTools.Field(typeof(Player), "m_lookPitch").SetValue(Player.m_localPlayer, 15f);
                moved = true;
            }
            catch (Exception ex) { Plugin.Instance.Log("DEFENSE TEST ERROR " + ex); Cleanup(); yield break; }
            yield return new WaitForSeconds(3f);
            try
            {
                for (int a = 0; a < 4; a++)
                {
                    // Archers get BowFineWood plus one ArrowWood; the spear fighters get
                    // SpearBronze and the four troll leather pieces.
                    Equip(guards[a], a < 2 ? "BowFineWood" : "SpearBronze");
                    if (a < 2) guards[a].Human.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 1);
                    if (a >= 2)
                    {
                        Equip(guards[a], "HelmetTrollLeather");
                        Equip(guards[a], "ArmorTrollLeatherChest");
                        Equip(guards[a], "ArmorTrollLeatherLegs");
                        Equip(guards[a], "CapeTrollHide");
                    }
                    // Each guard defends only its own station, and its AI is re-enabled only after
                    // that.
                    guards[a].SetDefense(new List<Vector3> { stations[a] });
                    guards[a].GetComponent<MonsterAI>().enabled = true;
                    Plugin.Instance.Log("DEFENSE TEST equipped " + a + " armor=" +
                        guards[a].Human.GetBodyArmor() + " " + guards[a].State());
                }
                TrollDeaths = 0;
                for (int a = 0; a < enemyCount; a++)
                {
                    // Enemies stand 22 units past the wall, 4 units apart around x = 0; with two
                    // trolls the offsets are -2 and 2, and with six skeletons -10, -6, -2, 2, 6
                    // and 10.
                    Vector3 spawn = origin + new Vector3((a - (enemyCount - 1) * 0.5f) * 4f, 0f, 22f);
                    float y;
                    ZoneSystem.instance.GetGroundHeight(spawn, out y); spawn.y = y + 0.1f;
                    Character e = Spawn(enemyPrefab, spawn).GetComponent<Character>();
                    // Rotated 180 degrees to face -Z toward the wall, with AI off so they stay put
                    // during the checks.
                    e.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                    e.gameObject.AddComponent<DefenseTrollMarker>();
                    e.GetComponent<MonsterAI>().enabled = false; enemies.Add(e);
                }
                // Starting health is read from the first enemy only and compared against every
                // enemy later, which relies on all of them spawning at equal health.
                troll = enemies[0]; secondTroll = enemies[1]; initialEnemyHealth = troll.GetHealth();
                Plugin.Instance.Log("DEFENSE TEST START " + enemyCount + " " + enemyPrefab + " health=" + initialEnemyHealth);
            }
            catch (Exception ex) { Plugin.Instance.Log("DEFENSE TEST ERROR " + ex); Cleanup(); yield break; }
            // Recovery check: archer 0 is dropped to the ground six units left of the wall. It
            // passes if, five seconds later, it has moved more than 0.4 units from that spot. It
            // is then put back on its station either way.
            Vector3 sideStart = origin + new Vector3(-6f, 0.1f, -1f);
            guards[0].transform.position = sideStart; guards[0].GetComponent<Rigidbody>().position = sideStart;
            yield return new WaitForSeconds(5f);
            float recovery = Vector3.Distance(guards[0].transform.position, sideStart);
            Plugin.Instance.Log("DEFENSE TEST " + (recovery > 0.4f ? "PASS" : "FAIL") + " displaced archer recovery moved=" + recovery);
            guards[0].transform.position = stations[0]; guards[0].GetComponent<Rigidbody>().position = stations[0];
            try
            {
                EnsureSkeletonArcher();
                bool unchanged = true;
                // Any enemy whose health changed, or that a guard has as its target, fails this
                // check and throws, so the battle never starts.
                foreach (Character c in enemies) if (c.GetHealth() != initialEnemyHealth) unchanged = false;
                foreach (Villager guard in guards) if (enemies.Contains(guard.GetComponent<MonsterAI>().GetTargetCreature())) unchanged = false;
                Plugin.Instance.Log("DEFENSE TEST " + (unchanged ? "PASS" : "FAIL") + " no acquisition or damage outside half detection range");
                if (!unchanged) throw new Exception("Detection boundary failed");

                // Runs the damage patch on private clones of each guard's weapon attack. Bows must
                // end at 0.7 times the base multiplier and anything else at 0.85, e.g. 1.0 becomes
                // 0.7, with the shared attack untouched. The same call for the player must leave
                // the multiplier unchanged.
                foreach (Villager guard in guards)
                {
                    ItemDrop.ItemData weapon = guard.Human.GetCurrentWeapon();
                    Attack baseAttack = (Attack)AccessTools.Method(typeof(Attack), "Clone").Invoke(weapon.m_shared.m_attack, null);
                    float baseMultiplier = baseAttack.m_damageMultiplier;
                    VillagerDamageBalance.Prefix(baseAttack, guard.Human, weapon);
                    float expected = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? 0.7f : 0.85f;
                    if (Math.Abs(baseAttack.m_damageMultiplier - baseMultiplier * expected) > 0.001f || weapon.m_shared.m_attack.m_damageMultiplier != baseMultiplier)
                        throw new Exception("Damage multiplier/shared item mutated");
                    Attack playerAttack = (Attack)AccessTools.Method(typeof(Attack), "Clone").Invoke(weapon.m_shared.m_attack, null);
                    VillagerDamageBalance.Prefix(playerAttack, Player.m_localPlayer, weapon);
                    if (playerAttack.m_damageMultiplier != baseMultiplier) throw new Exception("Player damage changed");
                    Plugin.Instance.Log("DEFENSE TEST PASS private attack damage x" + expected + " player/shared weapon unchanged");
                }

                // Melee pursuit check: the first enemy is moved 15 units ahead of guard 2 and
                // forced in as its current target. BaseAI.FindEnemy must still return it, and
                // afterwards the target is cleared and the enemy returned to its spawn.
                MonsterAI guardAI = guards[2].GetComponent<MonsterAI>();
                Vector3 trollStart = troll.transform.position, guardStart = guards[2].transform.position;
                Vector3 pursuitPoint = guardStart + Vector3.forward * 15f;
                troll.transform.position = pursuitPoint; troll.GetComponent<Rigidbody>().position = pursuitPoint;
                AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(guardAI, troll);
                Character stillTarget = (Character)AccessTools.Method(typeof(BaseAI), "FindEnemy").Invoke(guardAI, null);
                if (stillTarget != troll) throw new Exception("Engaged target lost beyond half detection range");
                Plugin.Instance.Log("DEFENSE TEST PASS engaged melee target retained beyond half detection, within original pursuit range=" + guardAI.m_viewRange);
                AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(guardAI, null);
                troll.transform.position = trollStart; troll.GetComponent<Rigidbody>().position = trollStart;

                // Deals a single point of pierce damage to archer 0 with enemies[0], the forced
                // skeleton archer, as attacker, and logs their distance.
                if (enemyPrefab == "Skeleton")
                {
                    HitData archerHit = new HitData(); archerHit.m_damage.m_pierce = 1f;
                    archerHit.m_point = guards[0].Human.GetCenterPoint(); archerHit.SetAttacker(troll);
                    guards[0].Human.Damage(archerHit);
                    Plugin.Instance.Log("DEFENSE TEST controlled ranged hit through native damage pipeline, attacker distance=" + Vector3.Distance(guards[0].transform.position, troll.transform.position));
                }

                // Bow-carrying enemies are aimed at archers 0 or 1, others at spear fighters 2 or
                // 3, picked by list index parity. For example index 0 with a bow targets guard 0,
                // and index 1 without one targets guard 3.
                foreach (Character e in enemies)
                {
                    MonsterAI ai = e.GetComponent<MonsterAI>(); ai.enabled = true;
                    AccessTools.Method(typeof(MonsterAI), "SetTarget", new Type[] { typeof(Character) }).Invoke(ai,
                        new object[] { guards[(EnemyHasBow(e) ? 0 : 2) + enemies.IndexOf(e) % 2].Human });
                    AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) }).Invoke(ai,
                        new object[] { true });
                }
                Plugin.Instance.Log("DEFENSE TEST BATTLE RELEASE");
            }
            catch (Exception ex) { Plugin.Instance.Log("DEFENSE TEST ERROR " + ex); Cleanup(); yield break; }

            float deadline = Time.time + 180f, nextLog = 0f, start = Time.time;
            float[] maxDisplacement = new float[4];
            // The fight ends at 180 seconds, when no guard is alive, or when no enemy is alive.
            // Destroyed guards compare equal to null through Unity's overloaded equality and are
            // skipped.
            while (Time.time < deadline && guards.Exists(IsAliveVillager) && enemies.Exists(IsAliveEnemy))
            {
                for (int guardIndex = 0; guardIndex < 4; guardIndex++) if (guards[guardIndex] != null)
                        maxDisplacement[guardIndex] = Mathf.Max(maxDisplacement[guardIndex], Vector3.Distance(guards[guardIndex].transform.position, stations[guardIndex]));
                // A progress line every 10 seconds gives both first enemies' health and each
                // guard's health and largest distance from its station so far.
                if (Time.time >= nextLog)
                {
                    nextLog = Time.time + 10f;
                    string hp = "DEFENSE TEST PROGRESS trollHP=" + (troll == null ? 0 : troll.GetHealth()) + "," + (secondTroll == null ? 0 : secondTroll.GetHealth());
                    for (int i = 0; i < 4; i++) hp += " npc" + i + "=" + (guards[i] == null ? "dead" : guards[i].Human.GetHealth().ToString("F0")) + " moved=" + maxDisplacement[i].ToString("F1");
                    Plugin.Instance.Log(hp);
                }
                yield return null;
            }
            bool killed = TrollDeaths == enemyCount;
            Plugin.Instance.Log("DEFENSE TEST RESULT enemiesKilled=" + killed + " enemy=" + enemyPrefab +
                " confirmedDeaths=" + TrollDeaths + " seconds=" + (Time.time - start));
            for (int guardIndex = 0; guardIndex < 4; guardIndex++)
                Plugin.Instance.Log("DEFENSE TEST RESULT npc" + guardIndex + " alive=" + (guards[guardIndex] != null && !guards[guardIndex].Human.IsDead()) +
                    " health=" + (guards[guardIndex] == null ? 0 : guards[guardIndex].Human.GetHealth()) +
                    " maxDisplacement=" + maxDisplacement[guardIndex]);
            // Remaining enemies are destroyed, but the wall, floors and surviving guards stay in
            // the world. The player position, god mode and time-of-day settings are then restored.
            foreach (Character e in enemies) if (e != null) ZNetScene.instance.Destroy(e.gameObject);
            PlayerAt(playerPosition); Player.m_localPlayer.SetGodMode(originalGod);
            EnvMan.instance.m_debugTimeOfDay = originalDebugTimeOfDay; EnvMan.instance.m_debugTime = originalDebugTime;
            Plugin.Instance.Log("DEFENSE TEST COMPLETE; wall and surviving guards retained");
        }

        /// <summary>
        /// Error path: destroys every fixture, including guards, and restores god mode and the time
        /// of day, plus player position once the player has been moved.
        /// </summary>
        void Cleanup()
        {
            foreach (GameObject go in fixtures) if (go != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
            if (Player.m_localPlayer != null) { if (moved) PlayerAt(playerPosition); Player.m_localPlayer.SetGodMode(originalGod); }
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = originalDebugTimeOfDay; EnvMan.instance.m_debugTime = originalDebugTime; }
        }
    }
}
