/*
 * Builds a small two-storey wooden base near the player, only in the world named
 * "VillagerCreative". Place calls FindSite first, which stores the shared origin and orientation
 * fields. Every later Piece call maps local metre offsets through P using that shared frame, so no
 * piece may be spawned before a site is found. Each piece is snapped by its mesh bounds, tagged in
 * its ZDO and counted. The stair is probed with raycasts and turned round if it rises the wrong
 * way, then the door is opened and the chest filtered.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion;

/// <summary>One-shot Creative base: reproducible native walls, floor, door, stair and chest.</summary>
internal static class CreativeBaseBuilder
{
    private static Vector3 origin;
    private static Quaternion orientation;
    /// <summary>
    /// Reset at the start of Place and incremented by Piece. After a full build it is 55: 24
    /// floors, 27 walls, 2 stairs, 1 door and 1 chest.
    /// </summary>
    private static int count;

    /// <summary>
    /// Local +z points along the chosen site direction, away from the player, so negative z (the
    /// entrance side) faces back toward the player.
    /// </summary>
    private static Vector3 P(float x, float y, float z) => origin + orientation * new Vector3(x, y, z);

    /// <summary>
    /// Returns the world-space union of every MeshRenderer in the hierarchy, starting from the
    /// first renderer's bounds. Piece and Place use it to align real geometry rather than the
    /// prefab pivot.
    /// </summary>
    private static Bounds Geometry(GameObject go)
    {
        var renderers = go.GetComponentsInChildren<MeshRenderer>();
        if (renderers.Length == 0) throw new Exception("No static geometry: " + go.name);
        var bounds = renderers[0].bounds;
        foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
        return bounds;
    }

    /// <summary>
    /// Spawns a named prefab and shifts it so its mesh bounds are centred on the target in x and z.
    /// When top is true, the bounds' upper face sits at target y, otherwise the lower face does.
    /// For example, a ground floor at y=0 has its walking surface exactly at origin.y.
    /// </summary>
    private static GameObject Piece(string name, float x, float y, float z, float yaw, bool top)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) throw new Exception("Missing building prefab " + name);
        var target = P(x, y, z);
        var go = UnityEngine.Object.Instantiate(prefab, target, orientation * Quaternion.Euler(0, yaw, 0));
        var bounds = Geometry(go);
        go.transform.position += new Vector3(
            target.x - bounds.center.x,
            target.y - (top ? bounds.max.y : bounds.min.y),
            target.z - bounds.center.z);
        var view = go.GetComponent<ZNetView>();
        // The transform was moved after instantiation, so the ZDO's stored position is written
        // again to match it.
        view.GetZDO().SetPosition(go.transform.position);
        view.GetZDO().Set("vc_creativeBase", true);
        go.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default);
        var wear = go.GetComponent<WearNTear>();
        if (wear != null) { wear.m_noSupportWear = true; wear.m_noRoofWear = true; }
        count++;
        return go;
    }

    /// <summary>
    /// Tries 7 angles, from straight ahead outward, times 3 distances, giving 21 candidates, and
    /// keeps the first acceptable one. Each candidate samples ground height on a 7 by 11 grid (x
    /// -3..3, z -6..4) around the footprint.
    /// </summary>
    private static bool FindSite(Player player)
    {
        var baseDirection = player.transform.forward;
        baseDirection.y = 0;
        // Removes the pitch of the player's view so the base stays level.
        baseDirection.Normalize();
        foreach (var angle in new float[] { 0, 30, -30, 60, -60, 90, -90 })
        foreach (var distance in new float[] { 10, 14, 18 })
        {
            var direction = Quaternion.Euler(0, angle, 0) * baseDirection;
            orientation = Quaternion.LookRotation(direction, Vector3.up);
            origin = player.transform.position + direction * distance;
            var min = float.MaxValue;
            var max = float.MinValue;
            for (var x = -3; x <= 3; x++)
            for (var z = -6; z <= 4; z++)
            {
                // A failed height lookup abandons the whole search, not just this candidate.
                if (!ZoneSystem.instance.GetGroundHeight(P(x, 0, z), out var height)) return false;
                min = Mathf.Min(min, height);
                max = Mathf.Max(max, height);
            }
            if (max - min > 1.5f) continue;
            // Example: samples from 10.0 to 11.2 give a spread of 1.2, which passes, and origin.y
            // becomes 11.35.
            origin.y = max + 0.15f;
            var blocked = false;
            // The box covers 6.4 by 4 by 8.4 metres around the footprint. Terrain and characters
            // are ignored, and any other collider rejects the site.
            foreach (var collider in Physics.OverlapBox(P(0, 1.5f, 0), new Vector3(3.2f, 2f, 4.2f), orientation, ~0, QueryTriggerInteraction.Ignore))
            {
                if (collider.GetComponentInParent<Heightmap>() != null || collider.GetComponentInParent<Character>() != null) continue;
                blocked = true;
                break;
            }
            if (!blocked)
            {
                Plugin.Instance.Log("CREATIVE BASE site=" + origin.ToString("F2") + " terrainVariation=" + (max - min).ToString("F2"));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Casts 8 m down from 3 m above local (0, z) and keeps the highest hit on the stair's own
    /// colliders. It returns float.MinValue when nothing hits, so transforms must be synced before
    /// calling it.
    /// </summary>
    private static float TreadHeight(GameObject stair, float z)
    {
        var height = float.MinValue;
        foreach (var hit in Physics.RaycastAll(P(0, 3, z), Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore))
            if (hit.collider.transform.IsChildOf(stair.transform))
                height = Mathf.Max(height, hit.point.y);
        return height;
    }

    internal static void Place(Player player)
    {
        if (ZNet.instance.GetWorldName() != "VillagerCreative") throw new Exception("Creative base requires VillagerCreative.");
        if (!FindSite(player)) throw new Exception("No clear 6x8 metre footprint within 18 metres; choose a clearer spot.");
        count = 0;

        // Makes 12 floor tiles, 3 across by 4 deep on 2 m steps. The ground layer is top-aligned
        // at 0 and the ceiling layer is bottom-aligned at 4.04.
        for (var x = -2; x <= 2; x += 2)
        for (var z = -3; z <= 3; z += 2)
        {
            Piece("wood_floor", x, 0, z, 0, true);
            Piece("wood_floor", x, 4.04f, z, 0, false);
        }
        // Builds two wall rows at 0 and 2.02 m, with the side walls at x=±3 turned 90 degrees. The
        // front slot at x=0 on the lower row is left open for the door.
        for (var level = 0; level < 2; level++)
        {
            float y = level * 2.02f;
            for (var z = -3; z <= 3; z += 2)
            {
                Piece("woodwall", -3, y, z, 90, false);
                Piece("woodwall", 3, y, z, 90, false);
            }
            for (var x = -2; x <= 2; x += 2)
            {
                Piece("woodwall", x, y, 4, 0, false);
                if (x != 0 || level != 0) Piece("woodwall", x, y, -4, 0, false);
            }
        }

        var stair = Piece("wood_stair", 0, 0, -5, 0, true);
        // Syncing the transforms lets the raycasts in TreadHeight see the stair's new collider
        // positions.
        Physics.SyncTransforms();
        var doorTread = TreadHeight(stair, -4.30f);
        var outerTread = TreadHeight(stair, -5.70f);
        var stairYaw = 0f;
        // A lower tread by the door means the stair rises away from the entrance. It is turned 180
        // degrees, snapped again to the same target, its ZDO position and rotation are rewritten,
        // and it is probed again.
        if (doorTread < outerTread)
        {
            stairYaw = 180f;
            stair.transform.rotation = orientation * Quaternion.Euler(0, 180, 0);
            var bounds = Geometry(stair);
            var target = P(0, 0, -5);
            stair.transform.position += new Vector3(target.x - bounds.center.x, target.y - bounds.max.y, target.z - bounds.center.z);
            stair.GetComponent<ZNetView>().GetZDO().SetPosition(stair.transform.position);
            stair.GetComponent<ZNetView>().GetZDO().SetRotation(stair.transform.rotation);
            Physics.SyncTransforms();
            doorTread = TreadHeight(stair, -4.30f);
            outerTread = TreadHeight(stair, -5.70f);
        }
        var stairBounds = Geometry(stair);
        Plugin.Instance.Log($"CREATIVE BASE stair size={stairBounds.size:F2} floorTop={origin.y} treadNearDoor={doorTread} outerTread={outerTread}");
        // The second stair goes 2 m further out, with its top placed one stair height (less 0.02)
        // below the floor, and uses the same yaw so the flight continues downward.
        Piece("wood_stair", 0, -stairBounds.size.y + 0.02f, -7, stairYaw, true);

        var door = Piece("wood_door", 0, 0, -4, 0, false).GetComponent<Door>();
        // Sets the stored door state to 1, then invokes the private UpdateState by reflection.
        door.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_state, 1);
        AccessTools.Method(typeof(Door), "UpdateState").Invoke(door, null);
        var chest = Piece("piece_chest_wood", 0, 0, 2.5f, 180, false).GetComponent<Container>();
        // Restricts chest slot 0 to the Wood item key.
        ChestFilters.For(chest).Set(0, "Wood");
        Plugin.Instance.Log($"CREATIVE BASE READY pieces={count} centre={origin:F2} entrance={P(0,0,-4):F2} chest={chest.transform.position:F2}");
    }
}
