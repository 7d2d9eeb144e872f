/*
 * Serializable blueprint records: each part has a prefab name with local position, rotation and
 * scale, and the blueprint adds a name and encoded data.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace VillageCompanion
{
    [Serializable]
    public sealed class HutPart { public string prefab; public Vector3 position; public Quaternion rotation; public Vector3 scale; }
    [Serializable]
    public sealed class HutBlueprint { public string name = "Gatherer's Hut"; public string data; public List<HutPart> parts = new List<HutPart>(); }
}
