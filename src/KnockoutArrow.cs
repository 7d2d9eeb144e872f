/*
 * Builds a new arrow item at runtime from the wood arrow prefab, with its own item data and shared
 * data. It adds the item to the item and prefab lists and their hash lookups, then adds a crafting
 * recipe. Register needs ObjectDB and ZNetScene loaded, plus the ArrowWood, Wood, Resin and
 * Mushroom prefabs.
 */
using System.Collections.Generic; using HarmonyLib; using UnityEngine;
namespace VillageCompanion
{
    // Clones the shared wood arrow so every vanilla material, weapon, skill and animation remains intact; only
    // the name and recipe differ.
    internal static class KnockoutArrow
    {
        internal const string Name = "VC_KnockoutArrow";
        /// <summary>
        /// A stable hash of a fixed string, computed once when the class loads.
        /// </summary>
        internal static readonly int HitMarker = StringExtensionMethods.GetStableHashCode("VC_KnockoutHit");
        internal static void Register(Transform root)
        {
            GameObject arrow = Object.Instantiate(ObjectDB.instance.GetItemPrefab("ArrowWood"), root, false);
            // Cloning the item data keeps the edits below off the wood arrow's own ItemDrop.
            arrow.name = Name; ItemDrop drop = arrow.GetComponent<ItemDrop>(); drop.m_itemData = drop.m_itemData.Clone();
            // MemberwiseClone is protected, so it is called through reflection; the shallow copy
            // lets the name and description change without renaming wood arrows, while referenced
            // objects stay shared.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData.m_shared.m_name = "Knockout Arrow";
            drop.m_itemData.m_shared.m_description = "One hit puts a wild tameable animal to sleep without damage. Drag it with E; feed with Shift+E. Harmless to other creatures.";
            // Drops of this item spawn the new prefab rather than the wood arrow.
            drop.m_itemData.m_dropPrefab = arrow; arrow.SetActive(true);
            // Both the list and the hash dictionary are filled, because lookups by name go through
            // the hash dictionary.
            ObjectDB.instance.m_items.Add(arrow); ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ObjectDB), "m_itemByHash").GetValue(ObjectDB.instance))[StringExtensionMethods.GetStableHashCode(Name)] = arrow;
            ZNetScene.instance.m_prefabs.Add(arrow); ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance))[StringExtensionMethods.GetStableHashCode(Name)] = arrow;
            // One craft yields 20 arrows; no crafting station is set on the recipe.
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_VC_KnockoutArrow"; recipe.m_item = drop; recipe.m_amount = 20; recipe.m_enabled = true;
            recipe.m_resources = new[] { Cost("Wood",8), Cost("Resin",2), Cost("Mushroom",1) }; ObjectDB.instance.m_recipes.Add(recipe);
            Plugin.Instance.Log("Registered Knockout Arrow: 20 for 8 wood, 2 resin, 1 mushroom.");
        }
        /// <summary>
        /// The named item must exist in ObjectDB, since GetComponent is called on the prefab it
        /// returns.
        /// </summary>
        static Piece.Requirement Cost(string item, int count) { return new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = count }; }
    }
}
