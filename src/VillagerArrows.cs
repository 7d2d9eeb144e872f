/*
 * Two Harmony prefixes on Attack change bow use for characters that have a Villager component.
 * Before Attack.Start, the villager's attack takes its projectile speed, accuracy and facing
 * settings from the Skeleton prefab's bow, and loses its draw time and stamina and eitr costs.
 * Before Attack.UseAmmo, an arrow stack is handed over without removing anything from it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion {
[HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
internal static class VillagerEnemyBow {
  /// <summary>
  /// The scene that the cached attack was read from; a new ZNetScene instance forces a fresh
  /// lookup.
  /// </summary>
  private static ZNetScene sourceScene;
  private static Attack enemyAttack;

  /// <summary>
  /// Scans the Skeleton's default items, then its random weapons, then its random sets. It keeps
  /// the first item that has an attack and is either of type Bow or has "bow" in its name in any
  /// case. Gives null when nothing matches, and then the next call scans again.
  /// </summary>
  private static Attack EnemyAttack() {
    if (sourceScene == ZNetScene.instance && enemyAttack != null) return enemyAttack;
    sourceScene = ZNetScene.instance;
    enemyAttack = null;
    GameObject skeleton = sourceScene.GetPrefab("Skeleton");
    Humanoid skeletonHumanoid = skeleton == null ? null : skeleton.GetComponent<Humanoid>();
    if (skeletonHumanoid == null) return null;
    List<GameObject> candidates = new List<GameObject>();
    if (skeletonHumanoid.m_defaultItems != null) candidates.AddRange(skeletonHumanoid.m_defaultItems);
    if (skeletonHumanoid.m_randomWeapon != null) candidates.AddRange(skeletonHumanoid.m_randomWeapon);
    if (skeletonHumanoid.m_randomSets != null) foreach (Humanoid.ItemSet set in skeletonHumanoid.m_randomSets) if (set.m_items != null) candidates.AddRange(set.m_items);
    foreach (GameObject candidate in candidates) {
      ItemDrop drop = candidate == null ? null : candidate.GetComponent<ItemDrop>();
      if (drop == null || drop.m_itemData.m_shared.m_attack == null) continue;
      if (drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow && !candidate.name.ToLowerInvariant().Contains("bow")) continue;
      enemyAttack = drop.m_itemData.m_shared.m_attack;
      Plugin.Instance.Log("Villager enemy bow source=" + candidate.name + " velocity=" + enemyAttack.m_projectileVel + " accuracy=" + enemyAttack.m_projectileAccuracy);
      break;
    }
    return enemyAttack;
  }

  /// <summary>
  /// __0 and __5 are Start's first and sixth arguments, the attacker and the weapon. Only villagers
  /// holding a Bow-type item are changed, before Start runs.
  /// </summary>
  private static void Prefix(Attack __instance, Humanoid __0, ItemDrop.ItemData __5) {
    if (__0 == null || __0.GetComponent<Villager>() == null || __5 == null || __5.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return;
    Attack source = EnemyAttack();
    if (source == null) {
      Plugin.Instance.Log("Enemy bow settings unavailable.");
      return;
    }
    __instance.m_bowDraw = false;
    __instance.m_drawDurationMin = 0f;
    __instance.m_attackStamina = 0f;
    __instance.m_attackEitr = 0f;
    __instance.m_projectileVel = source.m_projectileVel;
    __instance.m_projectileVelMin = source.m_projectileVelMin;
    __instance.m_projectileAccuracy = source.m_projectileAccuracy;
    __instance.m_projectileAccuracyMin = source.m_projectileAccuracyMin;
    __instance.m_skillAccuracy = source.m_skillAccuracy;
    __instance.m_useCharacterFacing = source.m_useCharacterFacing;
    __instance.m_useCharacterFacingYAim = source.m_useCharacterFacingYAim;
  }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
internal static class VillagerInfiniteArrows {
  private static readonly FieldInfo CharacterField = AccessTools.Field(typeof(Attack), "m_character");
  private static readonly FieldInfo WeaponField = AccessTools.Field(typeof(Attack), "m_weapon");
  private static readonly FieldInfo AmmoField = AccessTools.Field(typeof(Attack), "m_ammoItem");

  /// <summary>
  /// __0 is UseAmmo's ammo argument. Returning false skips the game's method and makes __result its
  /// return value.
  /// </summary>
  private static bool Prefix(Attack __instance, ref ItemDrop.ItemData __0, ref bool __result) {
    Humanoid owner = (Humanoid)CharacterField.GetValue(__instance);
    if (owner == null || owner.GetComponent<Villager>() == null) return true;
    ItemDrop.ItemData weapon = (ItemDrop.ItemData)WeaponField.GetValue(__instance);
    if (weapon == null || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return true;
    ItemDrop.ItemData selected = owner.GetAmmoItem();
    Inventory inventory = owner.GetInventory();
    // The selected ammo is kept only while it is still in the inventory and matches the bow's ammo
    // type. Otherwise the first matching ammo in the inventory is used.
    if (selected == null || !inventory.ContainsItem(selected) || selected.m_shared.m_ammoType != weapon.m_shared.m_ammoType) selected = inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null);
    // When no ammo or only an empty stack is found, the game's own method decides.
    if (selected == null || selected.m_stack <= 0) return true;
    __0 = selected;
    // Storing the stack on the attack lets the shot use it, and the stack is never decremented
    // here.
    AmmoField.SetValue(__instance, selected); __result = true;
    return false;
  }
}
}
