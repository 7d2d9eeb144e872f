/*
 * Harmony patches that make the bridge Container from VillagerInventory act as the villager's
 * inventory and send item moves through VillagerInventory.CanTransfer. Container Awake,
 * CheckAccess, TakeAll and StackAll are intercepted when the container sits on a villager.
 * Player.Interact on a villager goes to VillagerInventory.Interact, and the hover text shows the
 * claim state and, when the settlement is paused, the routine status. Drag selection,
 * MoveItemToThis, MoveAll and DropItem are refused when CanTransfer says no, and an equipped item
 * that leaves a villager is unequipped first. Each prefix returns true to let the game's method
 * run or false to skip it, setting __result where the method returns a value.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace VillageCompanion;

[HarmonyPatch(typeof(Container), "Awake")]
internal static class VillagerContainerAwake
{
    /// <summary>
    /// Skips the game's Awake for the bridge and keeps it disabled, so only the fields set by Bind
    /// configure it.
    /// </summary>
    private static bool Prefix(Container __instance)
    { if (!__instance.GetComponent<VillagerInventory>()) return true; __instance.enabled = false; return false; }
}

[HarmonyPatch(typeof(Container), "CheckAccess")]
internal static class VillagerContainerAccess
{
    /// <summary>
    /// Only the owning client that also controls the villager gets access.
    /// </summary>
    private static bool Prefix(Container __instance, ref bool __result)
    { VillagerInventory component = __instance.GetComponent<VillagerInventory>(); if (!component) return true; __result = component.Villager.View.IsOwner() && component.Villager.CanControl; return false; }
}

[HarmonyPatch(typeof(Container), "TakeAll")]
internal static class VillagerTakeAll
{
    private static bool Prefix(Container __instance, ref bool __result)
    {
        // The MoveAll call below goes through VillagerMoveAllGuard, which moves only the items
        // CanTransfer allows, so locked starters stay with the villager.
        VillagerInventory component = __instance.GetComponent<VillagerInventory>(); if (!component) return true;
        // Take-all moves the villager's items that may leave into the player's inventory, and only
        // on the owning client.
        __result = component.Villager.View.IsOwner() && Player.m_localPlayer; if (__result) Player.m_localPlayer.GetInventory().MoveAll(component.Villager.Human.GetInventory());
        return false;
    }
}

[HarmonyPatch(typeof(Container), "StackAll")]
internal static class VillagerStackAll
{
    /// <summary>
    /// Stack-all is replaced by a hint and never moves items into a villager.
    /// </summary>
    private static bool Prefix(Container __instance) { if (!__instance.GetComponent<VillagerInventory>()) return true; VillagerInventory.Notice("Drag items into the villager inventory to give them equipment or supplies."); return false; }
}

[HarmonyPatch(typeof(Player), "Interact")]
internal static class VillagerInteract
{
    /// <summary>
    /// Consumes every interaction with a villager object, even while the command menu blocks
    /// gameplay, so the game's own interact never runs on villagers.
    /// </summary>
    private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
    { if (go == null) return true; VillagerInventory component = go.GetComponentInParent<VillagerInventory>(); if (component == null) return true; if (!CommandMenu.BlockGameplay) component.Interact(__instance, hold, alt); return false; }
}

[HarmonyPatch(typeof(Character), "GetHoverText")]
internal static class VillagerInventoryHint
{
    private static void Postfix(Character __instance, ref string __result)
    {
        if (!__instance.GetComponent<VillagerInventory>() || CommandMenu.Active) return;
        VillagerClaim claim = __instance.GetComponent<VillagerClaim>();
        // With no claim component or Claimant 0 the hint is "Claim & Inventory". With local
        // control it says whether the claim is the player's own or shared with the tribe;
        // otherwise it names the claimant.
        string claimHint = claim == null || claim.Claimant == 0 ? "Claim & Inventory" : claim.LocalControl ? "Inventory · " + ((Player.m_localPlayer && claim.Claimant == Player.m_localPlayer.GetPlayerID()) ? "Claimed by you" : "Shared with your tribe") : "Claimed by " + claim.ClaimantName;
        __result = __instance.m_name + "\n<color=yellow><b>[E]</b></color> " + claimHint;
        VillagerRoutine routine = __instance.GetComponent<VillagerRoutine>();
        ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
        // The extra line appears only while the settlement is paused: the routine status if it is
        // not empty, otherwise "Sleeping" when the worker flag is set, otherwise "Settlement
        // routine".
        if (Settlement.Paused(zdo)) __result += "\n" + (routine != null && routine.Status != "" ? routine.Status : zdo.GetBool("vc_workerSleeping") ? "Sleeping" : "Settlement routine");
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
internal static class VillagerEquipClick
{
    private static bool Prefix(InventoryGrid __0, ItemDrop.ItemData __1)
    {
        // A right-click in a villager's grid is handled by RightClick instead of the game; other
        // grids are left alone.
        VillagerInventory component = VillagerInventory.Find(__0.GetInventory()); if (!component) return true;
        component.RightClick(__1); return false;
    }
}

[HarmonyPatch(typeof(Humanoid), "EquipBestWeapon")]
internal static class VillagerChosenWeapon
{
    private static bool Prefix(Humanoid __instance)
    {
        VillagerInventory component = __instance.GetComponent<VillagerInventory>();
        // The game picks the best weapon only for non-villagers or for villagers without manual
        // weapon control.
        return component == null || !component.ManualWeaponControl;
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class VillagerItemSelection
{
    private static bool Prefix(InventoryGui __instance, InventoryGrid __0, ItemDrop.ItemData __1)
    {
        Inventory target = __0.GetInventory();
        ItemDrop.ItemData dragged = (ItemDrop.ItemData)AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(__instance);
        Inventory source = (Inventory)AccessTools.Field(typeof(InventoryGui), "m_dragInventory").GetValue(__instance);
        // When dropping between two different inventories, both the dragged item leaving its
        // source and any item swapped out of the target must pass CanTransfer.
        if (dragged != null && source != null && !ReferenceEquals(source, target))
        {
            if (!VillagerInventory.CanTransfer(source, dragged) || (__1 != null && !VillagerInventory.CanTransfer(target, __1))) return false;
            VillagerInventory sourceVillager = VillagerInventory.Find(source); if (sourceVillager && dragged.m_equipped) sourceVillager.Villager.Human.UnequipItem(dragged, false);
            VillagerInventory targetVillager = VillagerInventory.Find(target); if (targetVillager && __1 != null && __1.m_equipped) targetVillager.Villager.Human.UnequipItem(__1, false);
        }
        else if (__1 != null && VillagerInventory.Find(target))
        {
            // With no drag across inventories, picking up an item in a villager grid is checked
            // the same way.
            if (!VillagerInventory.CanTransfer(target, __1)) return false;
            VillagerInventory targetVillager = VillagerInventory.Find(target); if (__1.m_equipped) targetVillager.Villager.Human.UnequipItem(__1, false);
        }
        return true;
    }
}

[HarmonyPatch(typeof(Inventory))]
internal static class VillagerMoveItemGuard
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Patches every overload named MoveItemToThis; the prefix reads the source from argument 0
        // and the item from argument 1.
        foreach (MethodInfo method in typeof(Inventory).GetMethods()) if (method.Name == "MoveItemToThis") yield return method;
    }

    private static bool Prefix(Inventory __instance, object[] __args)
    {
        Inventory source = (Inventory)__args[0]; ItemDrop.ItemData item = (ItemDrop.ItemData)__args[1];
        // Moves within the same inventory are always allowed.
        if (ReferenceEquals(source, __instance)) return true;
        if (!VillagerInventory.CanTransfer(source, item)) return false;
        VillagerInventory component = VillagerInventory.Find(source); if (component != null && item.m_equipped) component.Villager.Human.UnequipItem(item, false);
        return true;
    }
}

[HarmonyPatch(typeof(Inventory), "MoveAll")]
internal static class VillagerMoveAllGuard
{
    private static bool Prefix(Inventory __instance, Inventory __0)
    {
        if (!VillagerInventory.Find(__0) || ReferenceEquals(__instance, __0)) return true;
        // Iterates over a copy because moving items changes the list. Items refused by CanTransfer
        // stay behind, each with its own notice, and the game's MoveAll is skipped.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(__0.GetAllItems())) if (VillagerInventory.CanTransfer(__0, item)) __instance.MoveItemToThis(__0, item);
        return false;
    }
}

[HarmonyPatch(typeof(Humanoid), "DropItem")]
internal static class VillagerDropGuard
{
    /// <summary>
    /// A drop refused by CanTransfer makes DropItem return false without running.
    /// </summary>
    private static bool Prefix(Inventory __0, ItemDrop.ItemData __1, ref bool __result)
    { if (VillagerInventory.CanTransfer(__0, __1)) return true; __result = false; return false; }
}
