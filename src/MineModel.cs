/*
 * Builds a compact, brown-tinted copy of the Crypt2 location's entrance under a given mine object.
 * Attach loads the location prefab from ZoneSystem's list and takes the first Teleport near the
 * prefab's base height as the doorway. It keeps only active exterior meshes close to that doorway.
 * Meshes, materials and textures are copied through per-call caches, so each shared asset is
 * duplicated once. It then turns and shifts the copy so the doorway faces forward at the mine's
 * origin, and stores Depth and EntranceOffset in static fields.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion
{
  internal static class MineModel
  {
    internal const string LocationName = "Crypt2";
    /// <summary>
    /// Multiplied channel by channel into copied material colours, so white becomes (0.82, 0.57,
    /// 0.34) with alpha unchanged.
    /// </summary>
    static readonly Color Brown = new Color(0.82f, 0.57f, 0.34f, 1f);
    /// <summary>
    /// Extent of the kept geometry along the doorway's outward direction, set by Attach.
    /// </summary>
    internal static float Depth;
    internal static Vector3 EntranceOffset;
    /// <summary>
    /// Ends as forward after Attach, because the model root is turned so the doorway faces forward.
    /// </summary>
    internal static Vector3 Outward = Vector3.forward;

    /// <summary>
    /// Duplicates a texture on the GPU, so it works even when the source is not CPU-readable: it
    /// blits into a temporary target of the same colour space, reads back into a new mipmapped
    /// RGBA32 texture and copies the sampling settings. Textures other than Texture2D are returned
    /// as-is and stay shared.
    /// </summary>
    static Texture CopyTexture(Texture original)
    {
      var source = original as Texture2D;
      if (source == null)
        return original;
      var linear = !source.isDataSRGB;
      var temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
      var previous = RenderTexture.active;
      try
      {
        Graphics.Blit(source, temp);
        RenderTexture.active = temp;
        var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, linear);
        copy.name = "VC_Mine_" + source.name;
        copy.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
        copy.Apply(true, true);
        copy.wrapMode = source.wrapMode;
        copy.filterMode = source.filterMode;
        copy.anisoLevel = source.anisoLevel;
        return copy;
      }
      finally
      {
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(temp);
      }
    }

    /// <summary>
    /// A node passes only if it and each ancestor below root are active and carry no
    /// DungeonGenerator, and it lies within 50 units above or below root; the doorway search uses
    /// the same 50-unit band.
    /// </summary>
    static bool Exterior(Transform node, Transform root)
    {
      for (var current = node; current != null && current != root; current = current.parent)
        if (!current.gameObject.activeSelf || current.GetComponent<DungeonGenerator>() != null)
          return false;
      return Mathf.Abs(root.InverseTransformPoint(node.position).y) < 50f;
    }

    /// <summary>
    /// Grows bounds by the eight transformed corners of the mesh's local box. The flag makes the
    /// first corner seed a zero-size box, so the default box at the origin is never merged in: a
    /// mesh spanning x 100 to 102 gives width 2, not 102.
    /// </summary>
    static void Encapsulate(ref Bounds bounds, ref bool initialized, Mesh mesh, Matrix4x4 matrix)
    {
      var local = mesh.bounds;
      for (int x = -1; x <= 1; x += 2)
        for (int y = -1; y <= 1; y += 2)
          for (int z = -1; z <= 1; z += 2)
          {
            var point = matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z)));
            if (!initialized)
            {
              bounds = new Bounds(point, Vector3.zero);
              initialized = true;
            }
            else
              bounds.Encapsulate(point);
          }
    }

    internal static void Attach(GameObject mine, Material unused)
    {
      if (ZoneSystem.instance == null)
        throw new System.Exception("World locations not ready for burial-chamber mine.");
      var locations = (List<ZoneSystem.ZoneLocation>)AccessTools.Field(typeof(ZoneSystem), "m_locations").GetValue(ZoneSystem.instance);
      var source = locations.Find(l => l.m_prefabName == LocationName);
      if (source == null)
        throw new System.Exception("Native Crypt2 burial chamber unavailable.");
      // The failure throws below release the reference that Load takes.
      source.m_prefab.Load();
      var prefab = source.m_prefab.Asset;
      if (prefab == null)
      {
        source.m_prefab.Release();
        throw new System.Exception("Native burial chamber failed to load.");
      }
      var root = new GameObject("VC_MineModel");
      root.transform.SetParent(mine.transform, false);
      var materials = new Dictionary<Material, Material>();
      var meshes = new Dictionary<Mesh, Mesh>();
      var textures = new Dictionary<Texture, Texture>();
      var doorway = Vector3.zero;
      var outward = Vector3.forward;
      var foundDoor = false;
      // The first Teleport within 50 units of the root's height supplies the doorway position and
      // outward direction, both in prefab-root space.
      foreach (var teleport in prefab.GetComponentsInChildren<Teleport>(true))
      {
        var local = prefab.transform.InverseTransformPoint(teleport.transform.position);
        if (Mathf.Abs(local.y) >= 50f)
          continue;
        doorway = local;
        outward = prefab.transform.InverseTransformDirection(teleport.transform.forward);
        foundDoor = true;
        break;
      }
      if (!foundDoor)
      {
        source.m_prefab.Release();
        throw new System.Exception("Native burial-chamber doorway unavailable.");
      }
      var bounds = new Bounds();
      var any = false;
      var copied = 0;
      var removed = 0;
      foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
      {
        var renderer = filter.GetComponent<MeshRenderer>();
        if (filter.sharedMesh == null || renderer == null || !Exterior(filter.transform, prefab.transform))
          continue;
        var relative = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
        var local = new Bounds();
        var initialized = false;
        Encapsulate(ref local, ref initialized, filter.sharedMesh, relative);
        var closest = local.ClosestPoint(new Vector3(doorway.x, local.center.y, doorway.z));
        var fromDoor = closest - doorway;
        fromDoor.y = 0f;
        var centreFromDoor = local.center - doorway;
        centreFromDoor.y = 0f;
        // Kept if the box centre is within 3.5 units of the doorway horizontally (12.25 is 3.5
        // squared), or if part of it is within 2 units and it is lower than it is wide or deep: a
        // 6 by 1 by 6 slab 1.5 units away stays, while a 1 by 6 by 1 pillar there goes.
        var entranceMember = centreFromDoor.sqrMagnitude <= 12.25f;
        var supportingWall = fromDoor.sqrMagnitude <= 4f && local.size.y < Mathf.Max(local.size.x, local.size.z);
        Plugin.Instance.Log("Mine geometry: " + filter.name + " centre=" + local.center + " size=" + local.size + " door=" + doorway + " retained=" + (entranceMember || supportingWall));
        if (!entranceMember && !supportingWall)
        {
          removed++;
          continue;
        }
        Encapsulate(ref bounds, ref any, filter.sharedMesh, relative);
        var instance = new GameObject(filter.name, typeof(MeshFilter), typeof(MeshRenderer));
        instance.transform.SetParent(root.transform, false);
        instance.layer = mine.layer;
        instance.transform.localPosition = prefab.transform.InverseTransformPoint(filter.transform.position);
        instance.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * filter.transform.rotation;
        instance.transform.localScale = new Vector3(filter.transform.lossyScale.x / prefab.transform.lossyScale.x, filter.transform.lossyScale.y / prefab.transform.lossyScale.y, filter.transform.lossyScale.z / prefab.transform.lossyScale.z);
        Mesh mesh;
        // Copies are keyed by source asset, so a mesh, material or texture shared by several
        // renderers is duplicated once.
        if (!meshes.TryGetValue(filter.sharedMesh, out mesh))
        {
          mesh = Object.Instantiate(filter.sharedMesh);
          mesh.name = "VC_Mine_" + filter.sharedMesh.name;
          meshes.Add(filter.sharedMesh, mesh);
        }
        instance.GetComponent<MeshFilter>().sharedMesh = mesh;
        var sources = renderer.sharedMaterials;
        var targets = new Material[sources.Length];
        for (int m = 0; m < sources.Length; m++)
        {
          if (sources[m] == null)
            continue;
          Material material;
          if (!materials.TryGetValue(sources[m], out material))
          {
            material = new Material(sources[m]);
            material.name = "VC_MineBrown_" + sources[m].name;
            foreach (var property in material.GetTexturePropertyNames())
            {
              var texture = material.GetTexture(property);
              if (texture == null)
                continue;
              Texture copy;
              if (!textures.TryGetValue(texture, out copy))
              {
                copy = CopyTexture(texture);
                textures.Add(texture, copy);
              }
              material.SetTexture(property, copy);
            }
            if (material.HasProperty("_Color"))
              material.SetColor("_Color", material.GetColor("_Color") * Brown);
            if (material.HasProperty("_MainColor"))
              material.SetColor("_MainColor", material.GetColor("_MainColor") * Brown);
            materials.Add(sources[m], material);
          }
          targets[m] = material;
        }
        var target = instance.GetComponent<MeshRenderer>();
        target.sharedMaterials = targets;
        target.shadowCastingMode = renderer.shadowCastingMode;
        target.receiveShadows = renderer.receiveShadows;
        var collider = instance.AddComponent<MeshCollider>();
        collider.sharedMesh = mesh;
        copied++;
      }
      // Every mesh, material and texture kept was copied, so the location prefab is released.
      source.m_prefab.Release();
      if (!any || copied == 0)
        throw new System.Exception("Burial chamber has no static exterior meshes.");
      var from = foundDoor ? outward : doorway - bounds.center;
      // Flattened; a nearly vertical direction, with squared length 0.1 or less, falls back to
      // forward.
      from.y = 0f;
      Outward = from.sqrMagnitude > 0.1f ? from.normalized : Vector3.forward;
      var spoke = new Vector3(doorway.x, 0f, doorway.z);
      // Turning Outward onto forward and offsetting by the negated, rotated doorway puts the
      // doorway at the mine's origin horizontally: doorway (4, 0, -2) facing back gives a
      // 180-degree turn and offset (4, 0, -2), so the doorway lands at (-4, 0, 2) + (4, 0, -2) =
      // 0.
      var rotation = Quaternion.Inverse(Quaternion.LookRotation(Outward, Vector3.up));
      root.transform.localRotation = rotation;
      root.transform.localPosition = rotation * -spoke;
      // Depth is the model's extent along the outward direction, before Outward is reset below.
      Depth = Mathf.Abs(Outward.x) * bounds.size.x + Mathf.Abs(Outward.z) * bounds.size.z;
      Outward = Vector3.forward;
      EntranceOffset = Outward * 0.8f + Vector3.up * 0.1f;
      Plugin.Instance.Log("Mine model: compact native Crypt2 entrance, brown materials=" + materials.Count + " meshes=" + copied + " surrounding meshes removed=" + removed + " entry=" + EntranceOffset);
    }
  }
}
