/*
 * Drives each claimed, non-defender villager through a settlement routine. At night it walks the
 * villager to a fixed spot beside its summon anchor and sleeps there. If the anchor is gone, it
 * gathers wood and stone and rebuilds the anchor. VillagerRoutine runs on the owning client and
 * keeps its state in the villager's ZDO, so other clients can show the sleep label and the peer
 * election can read it. A Harmony prefix skips MonsterAI.UpdateAI while the villager is paused,
 * which leaves movement to this routine. SettlementNetwork has the server broadcast a JSON
 * snapshot of anchors to clients and hand out short rebuild leases, so that only one villager
 * rebuilds a given settlement at a time.
 */
using System;
using HarmonyLib;
using UnityEngine;
namespace VillageCompanion{public sealed class VillagerRoutine:MonoBehaviour{private Villager villager;private MonsterAI ai;private TextMesh label;private float nextPlan,nextRebuild;private UnityEngine.Object target;internal string Status="";
/// <summary>
/// Resolved once by reflection. It is invoked with the frame time, a destination point, a float (1,
/// 1.5 or 2 here) and false.
/// </summary>
private static readonly System.Reflection.MethodInfo Move=AccessTools.Method(typeof(BaseAI),"MoveTo",new[]{typeof(float),typeof(Vector3),typeof(float),typeof(bool)});
private void Awake(){villager=GetComponent<Villager>();ai=GetComponent<MonsterAI>();}
/// <summary>
/// Returns false when the villager or its view is null; otherwise it reads the settlement pause
/// state from the villager's ZDO.
/// </summary>
internal static bool Paused(Villager v){return v!=null&&v.View!=null&&Settlement.Paused(v.View.GetZDO());}
/// <summary>
/// Does nothing until the ZDO exists and persistence reports Ready, so the routine never acts on
/// unloaded data.
/// </summary>
private void Update(){var z=villager.View.GetZDO();if(z==null||!GetComponent<VillagerPersistence>().Ready)return;
// Runs on every client, before the owner check, so anyone nearby sees the floating "Z z z" label
// driven by the synced vc_workerSleeping flag.
bool sleep=z.GetBool("vc_workerSleeping",false);if(sleep&&label==null){var o=new GameObject("Worker sleep");o.transform.SetParent(transform,false);label=o.AddComponent<TextMesh>();label.text="Z z z";label.anchor=TextAnchor.MiddleCenter;label.fontSize=40;label.characterSize=.045F;label.color=new Color(.8F,.92F,1);}
if(label!=null){label.gameObject.SetActive(sleep);label.transform.position=villager.Human.GetTopPoint()+Vector3.up*.3F;if(Camera.main!=null)label.transform.rotation=Camera.main.transform.rotation;}
// Only the ZDO owner changes state or moves the villager; other clients stop after updating the
// label.
if(!villager.View.IsOwner())return;
// The routine applies only to claimed, living, non-defender villagers that are not being carried;
// any other villager is unpaused and its status cleared.
bool active=VillagerClasses.Get(villager)!="defender"&&z.GetLong("vc_claimant",0)!=0&&!villager.Human.IsDead()&&z.GetString("vc_mode","")!="carry";
if(!active){SetState(false,false,"");return;}
long claimant=z.GetLong("vc_claimant",0);string expected=z.GetString("vc_settlement","");var anchor=Settlement.Find(claimant,transform.position,expected);
// Copies the anchor's key, position and rotation into the villager's ZDO. The rebuild later places
// the new anchor at this stored pose.
if(anchor!=null){string key=anchor.GetString("vc_settlement","");if(key=="")key=anchor.m_uid.ToString();z.Set("vc_settlement",key);z.Set("vc_anchorPoint",anchor.GetPosition());z.Set("vc_anchorRotation",anchor.GetRotation());z.Set("vc_anchorMissing",false);}
// The anchor counts as missing if it was already flagged missing, or if a settlement key was
// expected and the network has delivered at least one snapshot. Before that first sync, a lookup
// failure is not trusted.
bool missing=anchor==null&&(z.GetBool("vc_anchorMissing",false)||(expected!=""&&SettlementNetwork.Ready));
if(missing)z.Set("vc_anchorMissing",true);
// As a fallback, any anchor of the same claimant within 4 units of the stored anchor point is
// adopted, and the villager takes on that anchor's settlement key.
if(missing){var nearest=Settlement.Find(claimant,z.GetVec3("vc_anchorPoint",transform.position),"");if(nearest!=null&&Vector3.Distance(nearest.GetPosition(),z.GetVec3("vc_anchorPoint",transform.position))<4F){anchor=nearest;z.Set("vc_settlement",nearest.GetString("vc_settlement",nearest.m_uid.ToString()));z.Set("vc_anchorMissing",false);missing=false;}}
// This works out to pause when the anchor is missing, when it is night, or when no anchor was
// found.
bool pause=!(!missing&&!Settlement.Night)||anchor==null;
// Rebuild progress counts are published only while rebuilding; zeroing them keeps a stale count
// out of the peer election.
if(!missing){z.Set("vc_rebuildWood",0);z.Set("vc_rebuildStone",0);}
SetState(pause,pause&&Settlement.Night&&z.GetBool("vc_workerSleeping",false),missing?"Rebuilding summon anchor":anchor==null?"Needs a summon anchor":Settlement.Night?"Going to sleep":"");
if(!pause)return;
// Hands control away from mining and clears every AI target, so nothing steers against the routine
// while it is paused.
GetComponent<VillagerMiner>().SuspendForRoutine();
ai.SetFollowTarget(null);AccessTools.Field(typeof(MonsterAI),"m_targetCreature").SetValue(ai,null);var targetStatic=AccessTools.Field(typeof(MonsterAI),"m_targetStatic");if(targetStatic!=null)targetStatic.SetValue(ai,null);
if(missing&&!Settlement.Night){Repair(z);return;}
if(anchor==null&&!missing){villager.Human.SetMoveDir(Vector3.zero);return;}
// Each villager gets a stable slot around the anchor from the hash of its name. For example, h=725
// gives an angle of 5° and a radius of 3+725%3=5 units. The y value is then snapped to the ground
// height.
Vector3 destination=z.GetVec3("vc_anchorPoint",transform.position);int h=z.GetString("vc_name",villager.Human.m_name).GetStableHashCode()&int.MaxValue;float a=(h%360)*Mathf.Deg2Rad;destination+=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*(3+h%3);float g;if(ZoneSystem.instance!=null&&ZoneSystem.instance.GetGroundHeight(destination,out g))destination.y=g;
bool arrived=Vector3.Distance(transform.position,destination)<1.6F;
SetState(true,arrived&&Settlement.Night,arrived?"Sleeping at summon anchor":"Going to summon anchor");
if(arrived)villager.Human.SetMoveDir(Vector3.zero);else Move.Invoke(ai,new object[]{Time.deltaTime,destination,1F,false});
}
/// <summary>
/// Also records the previous paused flag, so the code below can detect the frame on which the pause
/// ends.
/// </summary>
private void SetState(bool paused,bool sleeping,string text){var z=villager.View.GetZDO();bool old=z.GetBool("vc_workerPaused",false);z.Set("vc_workerPaused",paused);z.Set("vc_workerSleeping",sleeping);Status=text;
var zsync=GetComponent<ZSyncAnimation>();if(zsync!=null){zsync.SetBool("sleeping",sleeping);}
// When a pause ends, the follow target is cleared, and guard-mode villagers get their patrol point
// reset to their stored home position.
if(old&&!paused){ai.SetFollowTarget(null);if(z.GetString("vc_mode","")=="guard"){AccessTools.Method(typeof(BaseAI),"SetPatrolPoint",new[]{typeof(Vector3)}).Invoke(ai,new object[]{z.GetVec3("vc_home",transform.position)});}}
}
private static ItemDrop Resource(string key){var prefab=ObjectDB.instance.GetItemPrefab(key);return prefab==null?null:prefab.GetComponent<ItemDrop>();}
/// <summary>
/// Gives up silently if either Wood or Stone cannot be found in ObjectDB.
/// </summary>
private void Repair(ZDO data){var sharedInventory=villager.Human.GetInventory();var wood=Resource("Wood");var stone=Resource("Stone");if(wood==null||stone==null)return;
// Tops up this villager's inventory to 5 wood and 2 stone from locally owned, living, non-defender
// villagers within 3 units that are rebuilding the same settlement. For example, with 3 wood on
// hand, 2 are taken. A donor is saved only when something was actually transferred.
Vector3 destination=data.GetVec3("vc_anchorPoint",transform.position);foreach(var other in Plugin.Instance.villagers){if(other==null||other==villager||other.Human.IsDead()||!other.View.IsOwner()||Vector3.Distance(other.transform.position,transform.position)>3F)continue;var od=other.View.GetZDO();if(od==null||od.GetString("vc_settlement","")!=data.GetString("vc_settlement","")||!od.GetBool("vc_anchorMissing",false)||VillagerClasses.Get(other)=="defender")continue;foreach(var resource in new[]{wood,stone}){int needed=(resource==wood?5:2)-sharedInventory.CountItems(resource.m_itemData.m_shared.m_name);var item=other.Human.GetInventory().GetItem(resource.m_itemData.m_shared.m_name,-1,false);if(needed>0&&item!=null&&VillagerHauler.Transfer(other.Human.GetInventory(),sharedInventory,item,needed)>0)other.SaveNow();}}
// These counts are published to the ZDO so that other stocked peers can see them in the election
// below.
int wcount=sharedInventory.CountItems(wood.m_itemData.m_shared.m_name);int scount=sharedInventory.CountItems(stone.m_itemData.m_shared.m_name);
data.Set("vc_rebuildWood",wcount);data.Set("vc_rebuildStone",scount);
Status="Rebuild anchor: wood "+Math.Min(wcount,5)+"/5 · stone "+Math.Min(scount,2)+"/2";
if(wcount>=5&&scount>=2){
// Once stocked, the villager walks to within 3 units of the stored anchor point before trying to
// build.
if(Vector3.Distance(transform.position,destination)>3F){Move.Invoke(ai,new object[]{Time.deltaTime,destination,2F,false});return;}
// Build attempts are spaced at least 1 second apart.
villager.Human.SetMoveDir(Vector3.zero);if(Time.time<nextRebuild)return;nextRebuild=Time.time+1F;
string routine=data.GetString("vc_routineID","");if(routine==""){routine=Guid.NewGuid().ToString("N");data.Set("vc_routineID",routine);}
// Election among the world's paused, living, fully stocked, non-defender villagers of this
// settlement: any with an ordinally smaller routine ID wins, and this one steps back. Its own
// entry compares equal and does not block it.
foreach(ZDO peer in Settlement.World())if(peer.GetString("vc_settlement","")==data.GetString("vc_settlement","")&&peer.GetBool("vc_anchorMissing",false)&&peer.GetBool("vc_workerPaused",false)&&peer.GetFloat("health",1F)>0&&peer.GetString("vc_class","defender")!="defender"&&peer.GetInt("vc_rebuildWood",0)>=5&&peer.GetInt("vc_rebuildStone",0)>=2){string priority=peer.GetString("vc_routineID","");if(priority!=""&&string.CompareOrdinal(priority,routine)<0)return;}
// If an anchor reappeared, for example built by a winning peer, the lookup is refreshed and
// nothing is built.
if(Settlement.Find(data.GetLong("vc_claimant",0),destination,data.GetString("vc_settlement",""))!=null){Settlement.Refresh();return;}
// A server lease is also required; without it the status shows that the villager is waiting and it
// retries on a later attempt.
if(SettlementNetwork.Instance==null||!SettlementNetwork.Instance.Acquire(villager,data.GetString("vc_settlement","")))Status+=" · waiting for rebuild permission";else{
var prefab=ZNetScene.instance.GetPrefab("VC_SummonAnchor");if(prefab==null)return;
if(!PrivateArea.CheckAccess(destination,0F,false,true)){Status+=" · blocked by a ward";return;}
// If the spawned anchor has no ZDO, the object is destroyed at once so no unsynced copy is left
// behind.
var obj=UnityEngine.Object.Instantiate(prefab,destination,data.GetQuaternion("vc_anchorRotation",Quaternion.identity));var anchorData=obj.GetComponent<ZNetView>().GetZDO();if(anchorData==null){UnityEngine.Object.Destroy(obj);return;}
obj.GetComponent<Piece>().SetCreator(data.GetLong("vc_claimant",0),default(Splatform.PlatformUserID));
anchorData.Set("vc_settlement",data.GetString("vc_settlement",""));anchorData.Set("vc_anchorOwner",data.GetLong("vc_claimant",0));anchorData.Set("creator",data.GetLong("vc_claimant",0));
// Materials are removed only after the anchor exists. Consumed then drops the local grant, so any
// further rebuild must ask for a new lease.
sharedInventory.RemoveItem(wood.m_itemData.m_shared.m_name,5);sharedInventory.RemoveItem(stone.m_itemData.m_shared.m_name,2);villager.SaveNow();
if(SettlementNetwork.Instance!=null)SettlementNetwork.Instance.Consumed(data.GetString("vc_settlement",""));
Settlement.Refresh();
Plugin.Instance.Log("SETTLEMENT rebuilt anchor with actual materials");
}
}else{if(data.GetString("vc_routineID","")=="")data.Set("vc_routineID",Guid.NewGuid().ToString("N"));string wanted=wcount<5?"Wood":"Stone";
// Every 2 seconds it picks the nearest pickable drop of the wanted item that lies within 40 units
// of the anchor point and is not blocked by a ward.
if(Time.time>=nextPlan){nextPlan=Time.time+2F;target=null;float best=float.MaxValue;foreach(var drop in LoadedResourceScan.Drops){if(drop!=null&&ChestFilters.ItemKey(drop.m_itemData)==wanted&&drop.CanPickup(false)&&Vector3.Distance(destination,drop.transform.position)<40F&&PrivateArea.CheckAccess(drop.transform.position,0F,false,true)){float d=Vector3.Distance(transform.position,drop.transform.position);if(d<best){target=drop;best=d;}}}
// Wild plants whose item prefab matches are searched only when no suitable drop was found.
if(target==null)foreach(var plant in LoadedResourceScan.Plants){if(Farming.Wild(plant)&&plant.m_itemPrefab!=null&&plant.m_itemPrefab.name==wanted&&Vector3.Distance(destination,plant.transform.position)<40F){float d=Vector3.Distance(transform.position,plant.transform.position);if(d<best){target=plant;best=d;}}}}
// With no target, the villager heads to the anchor point and waits there.
var dropTarget=target as ItemDrop;var plantTarget=target as Pickable;Vector3 at=dropTarget!=null?dropTarget.transform.position:(plantTarget!=null?plantTarget.transform.position:destination);
if(Vector3.Distance(transform.position,at)>2F){Move.Invoke(ai,new object[]{Time.deltaTime,at,1.5F,false});return;}villager.Human.SetMoveDir(Vector3.zero);
// If this client does not own the drop, it claims ownership and picks up on a later frame. A
// pickup clears the target and saves the villager.
if(dropTarget!=null){var nv=dropTarget.GetComponent<ZNetView>();if(nv!=null&&!nv.IsOwner())nv.ClaimOwnership();else if(sharedInventory.CanAddItem(dropTarget.m_itemData)&&villager.Human.Pickup(dropTarget.gameObject,false,false)){target=null;villager.SaveNow();}}
else if(plantTarget!=null){Farming.Harvest(plantTarget);target=null;}else Status+=" · waiting for nearby branches/stones";}
}}
// Routine owns movement while paused.
[HarmonyPatch(typeof(MonsterAI),"UpdateAI")]
internal static class RoutineMovement{[HarmonyPriority(900)]private static bool Prefix(MonsterAI __instance,ref bool __result){var v=__instance.GetComponent<Villager>();if(!VillagerRoutine.Paused(v))return true;__result=true;return false;}}
/// <summary>
/// Only the owner of an anchor piece that is being destroyed reports it, so the event is handled
/// once.
/// </summary>
[HarmonyPatch(typeof(WearNTear),"Destroy")]internal static class AnchorDestroyed{private static void Prefix(WearNTear __instance){if(__instance.GetComponent<SummonAnchor>()==null)return;var view=__instance.GetComponent<ZNetView>();if(view!=null&&view.IsOwner())Settlement.Destroyed(view.GetZDO());}}
/// <summary>
/// Catches anchors whose ZDO disappears over the network, matching on the prefab name hash.
/// </summary>
[HarmonyPatch(typeof(ZNetScene),"OnZDODestroyed")]internal static class AnchorNetworkDestroyed{private static void Prefix(ZDO __0){if(__0!=null&&__0.GetPrefab()=="VC_SummonAnchor".GetStableHashCode())Settlement.Destroyed(__0);}}
[Serializable]internal sealed class AnchorSnapshot{public System.Collections.Generic.List<AnchorRecord>anchors=new System.Collections.Generic.List<AnchorRecord>();}
[Serializable]internal sealed class AnchorRecord{public string token;public long owner;public Vector3 position;public Quaternion rotation;}
/// <summary>
/// The server rebuilds and broadcasts the anchor list every 2 seconds; clients keep the received
/// records as synthetic ZDOs in Remote. Ready means at least one list is available.
/// </summary>
public sealed class SettlementNetwork:MonoBehaviour{internal static SettlementNetwork Instance;internal static bool Ready;private static uint nextSummaryID;
private ZRoutedRpc routed;private long world;private float nextSync;internal static System.Collections.Generic.List<ZDO>Remote=new System.Collections.Generic.List<ZDO>();
private static readonly System.Collections.Generic.Dictionary<string,uint>summaryIDs=new System.Collections.Generic.Dictionary<string,uint>();
/// <summary>
/// The server peer ID is read from ZRoutedRpc by reflection on each access.
/// </summary>
private long Server{get{return(long)AccessTools.Method(typeof(ZRoutedRpc),"GetServerPeerID").Invoke(routed,null);}}
private void Awake(){Instance=this;}
private void Reset(){Remote.Clear();Ready=false;grants.Clear();requests.Clear();expiry.Clear();holders.Clear();summaryIDs.Clear();nextSummaryID=0;Settlement.Refresh();}
/// <summary>
/// Leaving the world clears all synced and lease state once.
/// </summary>
private void Update(){if(ZNet.instance==null||ZDOMan.instance==null||ZRoutedRpc.instance==null||ZNet.instance.GetWorldUID()==0){if(world!=0){Reset();world=0;}return;}
// Handlers are registered again whenever ZRoutedRpc is replaced, because each instance keeps its
// own registrations.
if(!ReferenceEquals(routed,ZRoutedRpc.instance)){routed=ZRoutedRpc.instance;routed.Register<string>("VC_Anchors",Receive);routed.Register<string,ZDOID>("VC_RebuildLeaseRequest",LeaseRequest);routed.Register<string,bool>("VC_RebuildLease",LeaseResult);}
if(world!=ZNet.instance.GetWorldUID()){Reset();world=ZNet.instance.GetWorldUID();nextSync=0;}if(Time.time<nextSync||!ZNet.instance.IsServer())return;nextSync=Time.time+2;Ready=true;
var snap=new AnchorSnapshot();foreach(var z in Settlement.LocalAnchors())snap.anchors.Add(new AnchorRecord{token=z.GetString("vc_settlement",z.m_uid.ToString()),owner=Settlement.Owner(z),position=z.GetPosition(),rotation=z.GetRotation()});
string json=JsonUtility.ToJson(snap);foreach(var peer in ZNet.instance.GetPeers())routed.InvokeRoutedRPC(peer.m_uid,"VC_Anchors",new object[]{json});
}
/// <summary>
/// Accepts only server-sent payloads of at most 1,048,576 characters, and ignores them on the
/// server itself.
/// </summary>
private void Receive(long sender,string json){if(ZNet.instance==null||ZNet.instance.IsServer()||sender!=Server||json==null||json.Length>1048576)return;
// Rejects the snapshot if it has more than 4096 anchors. Records with a missing or
// over-128-character token, or with no owner, are skipped.
try{var snap=JsonUtility.FromJson<AnchorSnapshot>(json);if(snap==null||snap.anchors==null||snap.anchors.Count>4096)return;var next=new System.Collections.Generic.List<ZDO>();foreach(var a in snap.anchors){if(a.token==null||a.token.Length>128||a.owner==0)continue;next.Add(ToData(a));}
// Remote anchors missing from the new list are reported destroyed before the list is replaced.
foreach(var old in Remote)if(!next.Exists(z=>z.GetString("vc_settlement","")==old.GetString("vc_settlement","")))Settlement.Destroyed(old);
Remote=next;Ready=true;Settlement.Refresh();
}catch(Exception ex){Plugin.Instance.Log("Settlement sync rejected: "+ex.Message);}}
/// <summary>
/// Each token keeps the same synthetic ZDOID across syncs, with long.MinValue as the user part and
/// a counter starting at 1 as the ID. This lets lookups treat a repeated anchor as the same object.
/// </summary>
internal static ZDO ToData(AnchorRecord a){uint id;if(!summaryIDs.TryGetValue(a.token,out id)){id=++nextSummaryID;summaryIDs[a.token]=id;}var z=new ZDO();z.m_uid=new ZDOID(long.MinValue,id);z.SetPosition(a.position);z.SetRotation(a.rotation);z.Set("vc_settlement",a.token);z.Set("vc_anchorOwner",a.owner);return z;}
private readonly System.Collections.Generic.Dictionary<string,float>grants=new System.Collections.Generic.Dictionary<string,float>();
private readonly System.Collections.Generic.Dictionary<string,float>requests=new System.Collections.Generic.Dictionary<string,float>();
private readonly System.Collections.Generic.Dictionary<string,float>expiry=new System.Collections.Generic.Dictionary<string,float>();
private readonly System.Collections.Generic.Dictionary<string,long>holders=new System.Collections.Generic.Dictionary<string,long>();
/// <summary>
/// A live grant returns true at once. Otherwise a new request is sent at most every 2 seconds per
/// token.
/// </summary>
internal bool Acquire(Villager worker,string token){if(routed==null||token=="")return false;float until;if(grants.TryGetValue(token,out until)&&until>Time.time)return true;float retry;if(requests.TryGetValue(token,out retry)&&Time.time<retry)return false;requests[token]=Time.time+2;
// On a client the reply arrives later, so this returns false and a later call sees the grant. On
// the server the grant is set synchronously.
if(ZNet.instance.IsServer())LeaseRequest(ZNet.GetUID(),token,worker.View.GetZDO().m_uid);else routed.InvokeRoutedRPC(Server,"VC_RebuildLeaseRequest",token,worker.View.GetZDO().m_uid);return grants.TryGetValue(token,out until)&&until>Time.time;}
/// <summary>
/// Honors a request only when the sender owns the villager's ZDO and that villager is claimed,
/// flagged missing and tied to the same token.
/// </summary>
private void LeaseRequest(long sender,string token,ZDOID id){if(!ZNet.instance.IsServer()||token==null||token.Length>128)return;var data=ZDOMan.instance.GetZDO(id);if(data==null||data.GetOwner()!=sender||data.GetString("vc_settlement","")!=token||data.GetLong("vc_claimant",0)==0||!data.GetBool("vc_anchorMissing",false))return;
// Grants only when no anchor exists for the token and no other sender holds an unexpired lease.
// The holder can renew its own lease.
bool granted=Settlement.Find(data.GetLong("vc_claimant",0),data.GetPosition(),token)==null;float lease;long holder;if(granted&&expiry.TryGetValue(token,out lease)&&lease>Time.time&&holders.TryGetValue(token,out holder)&&holder!=sender)granted=false;
// A lease lasts 30 seconds on the server.
if(granted){holders[token]=sender;expiry[token]=Time.time+30;}
if(sender==ZNet.GetUID())LeaseResult(sender,token,granted);else routed.InvokeRoutedRPC(sender,"VC_RebuildLease",token,granted);}
/// <summary>
/// Results are accepted only from the server, or from this peer when it is the server. A grant is
/// then usable for 8 seconds.
/// </summary>
private void LeaseResult(long sender,string token,bool allowed){if(sender!=(ZNet.instance.IsServer()?ZNet.GetUID():Server))return;if(allowed)grants[token]=Time.time+8;else grants.Remove(token);}
internal void Consumed(string token){grants.Remove(token);}private void OnDestroy(){Reset();if(ReferenceEquals(Instance,this))Instance=null;}}
}
