/*
 * Runs an in-game self-test as a Unity coroutine, but only in a world named VillagerTest, once the
 * local player and the summon anchor prefab exist. It takes one summoned villager through
 * claiming, equipment locks, the follow, carry and guard modes, a patrol route, bow ammo and
 * durability, chest transfers and area hauling. Objects pass between stages through the fields,
 * and Cleanup destroys them. The persistence test spans two sessions: phase 1 leaves a
 * checkpointed villager in the world instead of cleaning up, and phase 2 runs VerifyReload alone
 * to find that villager by its saved flag and check what came back.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion;

public sealed class InGameTests : MonoBehaviour
{
    /// <summary>
    /// Created in the first stage and destroyed by Cleanup. Phase 1 also destroys it before the
    /// checkpoint, so only the villager is left in the world for the reload.
    /// </summary>
    GameObject anchorObject;
    Villager testVillager;
    ChestFilters haulChest;
    ChestFilters allChest;
    /// <summary>
    /// A copy of the villager's own items, taken before hauling starts, so that each one can be
    /// checked as still held after delivery.
    /// </summary>
    List<ItemDrop.ItemData> personalItems;
    /// <summary>
    /// Resin dropped 15 units from the villager, well outside the 4-unit painted area. It must
    /// still have a stack of 1 when hauling ends.
    /// </summary>
    ItemDrop outsideDrop;
    /// <summary>
    /// Every chest and dropped item spawned for the haul test. RemoveHaulObjects destroys them and
    /// empties the list.
    /// </summary>
    readonly List<GameObject> haulObjects = new();

    /// <summary>
    /// Logs PASS or FAIL and throws on failure, so the enclosing try block's catch ends that stage.
    /// </summary>
    void Check(bool ok,string label)
    {
        Plugin.Instance.Log($"IN-GAME TEST {(ok ? "PASS" : "FAIL")} {label}");
        if(!ok)throw new System.Exception(label);
    }
    /// <summary>
    /// C# does not allow yield return inside a try block that has a catch, so each stage is its own
    /// try block, and the waits run between stages while physics and AI update.
    /// </summary>
    IEnumerator Start()
    {
        while(Player.m_localPlayer==null || ZNetScene.instance==null || ZNetScene.instance.GetPrefab("VC_SummonAnchor")==null)yield return null;
        yield return new WaitForSeconds(8f);
        if(ZNet.instance.GetWorldName()!="VillagerTest"){Plugin.Instance.Log("IN-GAME TEST skipped: requires VillagerTest world.");yield break;}
        // Phase 2 runs only the reload checks. An exception there is logged and the coroutine
        // ends.
        if(Plugin.Instance.PersistenceTestPhase.Value==2){try{VerifyReload();}catch(System.Exception e){Plugin.Instance.Log("IN-GAME RELOAD TEST ERROR "+e);}yield break;}
        Vector3 ground;
        try
        {
            Check(RuinSpawning.TryGroundNear(Player.m_localPlayer.transform.position,1.5f,2f,out ground),"dry test ground");
            anchorObject=Object.Instantiate(ZNetScene.instance.GetPrefab("VC_SummonAnchor"),ground,Quaternion.identity);
            Check(anchorObject.GetComponent<SummonAnchor>()!=null,"anchor instantiated");
            // Passing true also searches inactive children, so a disabled TeleportWorld would
            // still fail this check.
            Check(anchorObject.GetComponentInChildren<TeleportWorld>(true)==null,"anchor has no teleport component");
        }
        catch(System.Exception e){Plugin.Instance.Log("IN-GAME TEST ERROR "+e);Cleanup();yield break;}
        yield return null;
        try
        {
            var anchor=anchorObject.GetComponent<SummonAnchor>();
            Check(anchor.TrySummon(out var summonError),"anchor summons villager: "+summonError);
            // Keeps the last non-null villager in the list as the test subject.
            foreach(var villager in Plugin.Instance.villagers)if(villager!=null)testVillager=villager;
            Check(testVillager!=null,"live villager exists");
            // A second summon straight after the first must be refused, with cooldown time still
            // remaining.
            Check(!anchor.TrySummon(out summonError) && anchor.Remaining()>0,"immediate summon blocked by saved cooldown");
        }
        catch(System.Exception e){Plugin.Instance.Log("IN-GAME TEST ERROR "+e);Cleanup();yield break;}
        yield return new WaitForSeconds(2f);
        Inventory inventory;
        VillagerInventory equipment;
        ItemDrop.ItemData starter;
        ItemDrop.ItemData replacement;
        try
        {
            inventory=testVillager.Human.GetInventory();
            equipment=testVillager.GetComponent<VillagerInventory>();
            Check(testVillager.TryClaim(Player.m_localPlayer) && testVillager.CanControl,"villager claimed by local character");
            starter=inventory.GetAllItems().Find(i=>i.m_dropPrefab!=null && i.m_dropPrefab.name=="Club");
            // Exactly three items are expected, one of them with a drop prefab named Club.
            Check(inventory.GetAllItems().Count==3 && starter!=null,"three starter items present");
            Check(equipment.Locked(starter),"starter club locked");
            Check(inventory.AddItem(ObjectDB.instance.GetItemPrefab("SwordBronze"),1),"replacement added");
            replacement=inventory.GetAllItems().Find(i=>i.m_dropPrefab!=null && i.m_dropPrefab.name=="SwordBronze");
            // Adding a better weapon must not release the starter lock. Only equipping it through
            // RightClick does.
            Check(equipment.Locked(starter),"adding replacement does not unlock starter");
            equipment.RightClick(replacement);
            Check(replacement.m_equipped && !equipment.Locked(starter),"equipping replacement unlocks starter");
            testVillager.SetMode("follow");
            // The mode is read back from the villager's ZDO key vc_mode to confirm it was saved.
            Check(testVillager.View.GetZDO().GetString("vc_mode","")=="follow","follow state saved");
            testVillager.SetMode("carry");
            Check(!testVillager.GetComponent<MonsterAI>().enabled,"carry disables AI");
        }
        catch(System.Exception e){Plugin.Instance.Log("IN-GAME TEST ERROR "+e);Cleanup();yield break;}
        yield return new WaitForSeconds(1f);
        // Captured before the checks, two units ahead of the player. The placed villager is later
        // expected to be within 1 unit of this point horizontally.
        Vector3 targetPosition=Player.m_localPlayer.transform.position+Player.m_localPlayer.transform.forward*2f;
        try
        {
            // While carried, the villager must be within 0.5 units of a point 2 units above the
            // player.
            Check(Vector3.Distance(testVillager.transform.position,Player.m_localPlayer.transform.position+Vector3.up*2f)<0.5f,"carry position follows player");
            testVillager.SetMode("guard");
            Check(testVillager.GetComponent<MonsterAI>().enabled,"placing restores AI");
        }
        catch(System.Exception e){Plugin.Instance.Log("IN-GAME TEST ERROR "+e);Cleanup();yield break;}
        yield return new WaitForSeconds(1f);
        UnityEngine.Vector3 planarOffset;
        try
        {
            // The y component is zeroed so that only horizontal drift counts. For example, a
            // villager at (10.3, 5, 20) and a target at (10, 2, 20.4) give a planar offset of 0.5,
            // which passes.
            planarOffset=testVillager.transform.position-targetPosition;planarOffset.y=0;
            Check(planarOffset.magnitude<1f,"placed position survives physics updates");
            testVillager.SetDefense(new List<Vector3>{testVillager.transform.position,testVillager.transform.position+Vector3.right*3});
            // The route and marker are checked through the text that State() returns.
            Check(testVillager.State().Contains("routePoints=2") && testVillager.State().Contains("marker=True"),"patrol route and minimap marker live");
            // This is the villager's own inventory; the bow and arrow go into it.
            var attackerInventory=testVillager.Human.GetInventory();
            Check(attackerInventory.AddItem(ObjectDB.instance.GetItemPrefab("Bow"),1) && attackerInventory.AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"),1),"bow and one arrow supplied");
            var bow=attackerInventory.GetAllItems().Find(i=>i.m_dropPrefab!=null && i.m_dropPrefab.name=="Bow");
            var arrow=attackerInventory.GetAllItems().Find(i=>i.m_dropPrefab!=null && i.m_dropPrefab.name=="ArrowWood");
            testVillager.GetComponent<VillagerInventory>().RightClick(bow);
            // Builds an Attack by hand and sets its private character and weapon fields through
            // reflection, so that the private UseAmmo can be called directly.
            var attack=new Attack();
            AccessTools.Field(typeof(Attack),"m_character").SetValue(attack,testVillager.Human);
            AccessTools.Field(typeof(Attack),"m_weapon").SetValue(attack,bow);
            var consume=AccessTools.Method(typeof(Attack),"UseAmmo");
            for(int i=0;i<5;i++)
            {
                // A fresh one-element array receives UseAmmo's out argument on each call.
                var parameters=new object[]{null};
                // Each of five calls must succeed and hand back the same arrow object. The stack
                // must stay at 1 and remain in the inventory, so the single arrow is never used
                // up.
                Check((bool)consume.Invoke(attack,parameters) && ReferenceEquals(parameters[0],arrow) && arrow.m_stack==1 && attackerInventory.ContainsItem(arrow),$"arrow retained after shot {i+1}");
            }
            var bowDurability=bow.m_durability;
            // Invokes the private durability drain with an amount of 10000. The equipped bow must
            // keep its exact durability and stay equipped.
            AccessTools.Method(typeof(Humanoid),"DrainEquipedItemDurability").Invoke(testVillager.Human,new object[]{bow,10000f});
            Check(bow.m_durability==bowDurability && bow.m_equipped,"equipped bow resists durability drain");
            Check(!VillagerBowDefense.Hostile(testVillager.Human,Player.m_localPlayer),"bow targeting excludes player");
            Plugin.Instance.Log("IN-GAME TEST COMPLETE; observing live NPC for ten seconds.");
        }
        catch(System.Exception e){Plugin.Instance.Log("IN-GAME TEST ERROR "+e);Cleanup();yield break;}
        yield return new WaitForSeconds(2f);
        try
        {
            var wood=ObjectDB.instance.GetItemPrefab("Wood");
            // Both inventories are 1x1, so each holds one stack.
            var source=new Inventory("Transfer source",null,1,1);
            var target=new Inventory("Transfer destination",null,1,1);
            source.AddItem(wood,7);
            // Fills the destination to two short of a full stack. With a maximum of 50, it holds
            // 48 and can take only 2 of the 7 wood.
            target.AddItem(wood,wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize-2);
            var cargo=source.GetAllItems()[0];
            // The first transfer moves 2 and leaves 5 in the source stack. The second finds the
            // destination full, moves 0 and leaves the 5 in place.
            Check(VillagerHauler.Transfer(source,target,cargo,7)==2 && cargo.m_stack==5,"partial chest transfer conserves cargo");
            Check(VillagerHauler.Transfer(source,target,cargo,5)==0 && cargo.m_stack==5,"full chest preserves remaining cargo");
            // A new list, so later changes to the inventory do not alter this snapshot.
            personalItems=new List<ItemDrop.ItemData>(testVillager.Human.GetInventory().GetAllItems());
            Check(RuinSpawning.TryGroundNear(testVillager.transform.position,3.5f,5f,out var destination),"hauling destination ground");
            Check(RuinSpawning.TryGroundNear(testVillager.transform.position,1.5f,3f,out var catchAll),"catch-all chest ground");
            var haulChestObject=Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),destination,Quaternion.identity);
            haulObjects.Add(haulChestObject);
            var allChestObject=Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),catchAll,Quaternion.identity);
            haulObjects.Add(allChestObject);
            // Both chests are registered as built by the local player.
            haulChestObject.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(),default);
            allChestObject.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(),default);
            haulChest=ChestFilters.For(haulChestObject.GetComponent<Container>());
            allChest=ChestFilters.For(allChestObject.GetComponent<Container>());
            // The haul chest filters slot 0 to Wood, and the other chest is switched to accept all
            // items.
            Check(haulChest.Set(0,"Wood") && allChest.ToggleAll(),"chest filters saved in live ZDOs");
            Check(haulChest.Get(0)=="Wood" && !haulChest.All && allChest.All,"filter and All state read back");
            // Paints a single point at the villager's position with a brush radius of 4.
            var hauler=testVillager.GetComponent<VillagerHauler>();hauler.Assign(new List<Vector3>{testVillager.transform.position},4f);
            Check(ChestFilters.ItemKey(cargo)=="Wood","test cargo has native prefab identity");
            // Both chests accept wood, and the chest with the explicit Wood filter must win over
            // the catch-all chest.
            Check(hauler.FindStorage(cargo)==haulChest,"explicit item filter preferred over All");
            var clone=cargo.Clone();clone.m_stack=7;
            // Drops seven wood just beside the villager and slightly raised, inside the painted
            // area.
            var worldCargo=ItemDrop.DropItem(clone,7,testVillager.transform.position+Vector3.right*0.8f+Vector3.up,Quaternion.identity);
            haulObjects.Add(worldCargo.gameObject);
            var outsideItem=ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>().m_itemData.Clone();
            // The clone gets its drop prefab set so that the dropped Resin has a prefab identity.
            outsideItem.m_dropPrefab=ObjectDB.instance.GetItemPrefab("Resin");
            outsideDrop=ItemDrop.DropItem(outsideItem,1,testVillager.transform.position+Vector3.right*15f+Vector3.up,Quaternion.identity);
            haulObjects.Add(outsideDrop.gameObject);
        }
        catch(System.Exception e){Plugin.Instance.Log("IN-GAME TEST ERROR "+e);Cleanup();yield break;}
        // Polls once a second for up to 60 seconds until both chests together hold seven wood.
        float deadline=Time.time+60f;
        while(Time.time<deadline && ChestWoodCount()<7)yield return new WaitForSeconds(1f);
        try
        {
            // Exactly seven: the stack dropped in the world. The transfer-test inventories were
            // never placed in a chest.
            Check(ChestWoodCount()==7,"hauler picked up and delivered seven wood");
            Check(outsideDrop!=null && outsideDrop.m_itemData.m_stack==1,"unpainted ground item remains untouched");
            foreach(var item in personalItems)Check(testVillager.Human.GetInventory().ContainsItem(item),"personal equipment retained: "+ChestFilters.ItemKey(item));
            Check(testVillager.GetComponent<VillagerHauler>().CargoCount()==0,"cargo ledger cleared after delivery");
            Plugin.Instance.Log("IN-GAME HAUL TEST COMPLETE");
            if(Plugin.Instance.PersistenceTestPhase.Value==1)
            {
                // Removes the chests, drops and anchor, so only the villager remains for the
                // reload.
                RemoveHaulObjects();
                if(anchorObject!=null){ZNetScene.instance.Destroy(anchorObject);anchorObject=null;}
                var checkInventory=testVillager.Human.GetInventory();
                // Adds 3 wood and tags it with custom data, so phase 2 can confirm that both the
                // amount and the custom data survived.
                checkInventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"),3);
                var checkCargo=checkInventory.GetAllItems().Find(i=>ChestFilters.ItemKey(i)=="Wood");
                checkCargo.m_customData["vc_persistence_test"]="retained";
                var checkpoint=testVillager.GetComponent<VillagerPersistence>();
                // Captures the villager's state and marks the wood's slot as 3 units of cargo. It
                // writes the result back under vc_snapshot_v1 and restores from it, so the hauler
                // counts the wood as cargo.
                var save=VillagerSaveCodec.Decode(checkpoint.Capture());
                save.Cargo[checkInventory.GetAllItems().IndexOf(checkCargo)]=3;
                testVillager.View.GetZDO().Set("vc_snapshot_v1",VillagerSaveCodec.Encode(save));
                checkpoint.Restore();
                // The health is set to 150, and phase 2 requires it to be below 190 and above 0.
                testVillager.Human.SetHealth(150f);
                testVillager.SaveNow();
                // VerifyReload finds this villager after the reload by this flag.
                testVillager.View.GetZDO().Set("vc_persistenceCheckpoint",true);
                Check(testVillager.GetComponent<VillagerHauler>().CargoCount()==3,"checkpoint cargo ready");
                Plugin.Instance.Log($"IN-GAME PERSISTENCE CHECKPOINT READY name={testVillager.Human.m_name} id={testVillager.View.GetZDO().m_uid}");
                // Ends the coroutine before Cleanup, so the villager stays in the world through
                // logout.
                yield break;
            }
        }
        catch(System.Exception e){Plugin.Instance.Log("IN-GAME TEST ERROR "+e);}
        Cleanup();
    }
    /// <summary>
    /// Adds up the stack sizes of Wood items across both chests, skipping a chest that is still
    /// null.
    /// </summary>
    int ChestWoodCount()
    {
        int count=0;
        foreach(var chest in new[]{haulChest,allChest})if(chest!=null)foreach(var item in chest.Chest.GetInventory().GetAllItems())if(ChestFilters.ItemKey(item)=="Wood")count+=item.m_stack;
        return count;
    }
    void Cleanup()
    {
        RemoveHaulObjects();
        // The villager is destroyed only when this client owns its network view.
        if(testVillager!=null && testVillager.View.IsOwner())ZNetScene.instance.Destroy(testVillager.gameObject);
        if(anchorObject!=null)ZNetScene.instance.Destroy(anchorObject);
        Plugin.Instance.Log("IN-GAME TEST cleanup finished.");
    }
    void RemoveHaulObjects()
    {
        foreach(var gameObject in haulObjects)if(gameObject!=null)ZNetScene.instance.Destroy(gameObject);
        haulObjects.Clear();
    }
    void VerifyReload()
    {
        // Takes the first villager whose ZDO carries the phase 1 checkpoint flag.
        foreach(var saved in Plugin.Instance.villagers)if(saved!=null && saved.View.GetZDO()!=null && saved.View.GetZDO().GetBool("vc_persistenceCheckpoint",false)){testVillager=saved;break;}
        Check(testVillager!=null,"NPC survived actual world logout and reload");
        Check(testVillager.GetComponent<VillagerPersistence>().Ready && testVillager.View.m_persistent,"persistent NPC restored successfully");
        // The saved claim must match the current character's player ID.
        Check(testVillager.GetComponent<VillagerClaim>().Claimant==Player.m_localPlayer.GetPlayerID() && testVillager.CanControl,"claim belongs to same saved character");
        Check(testVillager.Hauling && testVillager.GetComponent<VillagerHauler>().CargoCount()==3,"hauling job and cargo survived reload");
        var save=VillagerSaveCodec.Decode(testVillager.GetComponent<VillagerPersistence>().Capture());
        // Phase 1 painted a single point with a brush radius of 4, which Assign turned into grid
        // cells. A grid area comes back as its cells with a brush radius of -1.
        Check(save.Area.Count>1 && save.BrushRadius==-1f,"painted area survived reload");
        var cargo=testVillager.Human.GetInventory().GetAllItems().Find(i=>ChestFilters.ItemKey(i)=="Wood");
        Check(cargo!=null && cargo.m_stack==3 && cargo.m_customData["vc_persistence_test"]=="retained","cargo quantity and custom item data survived reload");
        var bow=testVillager.Human.GetCurrentWeapon();
        Check(bow!=null && ChestFilters.ItemKey(bow)=="Bow" && bow.m_equipped,"equipped bow survived reload");
        // The phase 1 health of 150 must come back as a value below 190 and above zero.
        Check(testVillager.Human.GetHealth()<190f && testVillager.Human.GetHealth()>0f,"reload did not heal NPC to full health");
        // The starter chest armour was never replaced, unlike the club, so its lock is expected to
        // have been restored from the save.
        var original=testVillager.Human.GetInventory().GetAllItems().Find(i=>ChestFilters.ItemKey(i)=="ArmorRagsChest");
        Check(testVillager.GetComponent<VillagerInventory>().Locked(original),"original starter lock survived reload");
        Plugin.Instance.Log("IN-GAME PERSISTENCE RELOAD COMPLETE "+testVillager.State());
        Cleanup();
    }
}
