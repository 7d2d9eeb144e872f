/*
 * Captures a placed group of build pieces, plants and pickables around an anchor into a blueprint
 * file, and at startup turns an embedded blueprint into one composite hut piece. Capture finds the
 * anchor with a camera ray, and CaptureAt records nearby objects relative to the anchor's position
 * and yaw. Register decodes the embedded resource and builds each part as a script-stripped child
 * of a single root carrying the piece, network, container, wear and job components. It adds that
 * root to the hammer table and a free "VC_Dev_" copy to DevBuilder.Catalog. Two test coroutines
 * act only in the world "VillagerFlatTest", and GathererRules holds the yield and progress
 * formulas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion
{
internal static class GathererHut
{
 internal const string Name = "VC_GathererHut";
 /// <summary>
 /// Capture writes here, beside the assembly. Register reads the embedded resource instead, not
 /// this file.
 /// </summary>
 internal static readonly string BlueprintPath = Path.Combine(Path.GetDirectoryName(typeof(GathererHut).Assembly.Location), "GathererHut.json");
 internal static void Capture(float radius)
 {
  Player p = Player.m_localPlayer; if (p == null) throw new InvalidOperationException("Enter the build world first.");
  if (radius < 1f || radius > 20f) throw new ArgumentException("Capture radius must be 1–20 metres.");
  Camera cam = Camera.main; ZNetView anchor = null;
  // RaycastAll returns hits in no fixed order, so they are sorted by distance. The nearest valid
  // network object that has a Piece and is not a Character becomes the anchor.
  if (cam != null) { var hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 20f); Array.Sort(hits, delegate(RaycastHit a, RaycastHit b){ return a.distance.CompareTo(b.distance); });
   foreach (var h in hits) { ZNetView v = h.collider.GetComponentInParent<ZNetView>(); if (v != null && v.IsValid() && v.GetComponent<Piece>() != null && v.GetComponent<Character>() == null) { anchor = v; break; } } }
  if (anchor == null || !anchor.IsValid() || anchor.GetComponent<Piece>() == null) throw new InvalidOperationException("Aim at the placed hut first.");
  CaptureAt(anchor, radius);
 }
 internal static void CaptureAt(ZNetView anchor, float radius)
 {
  // Only the anchor's yaw is undone, so offsets are stored in its horizontal frame. For example,
  // with a yaw of 90°, an object 2 m along world +x is stored at local (0, 0, 2), straight in
  // front of the anchor.
  Vector3 origin = anchor.transform.position; Quaternion inverse = Quaternion.Inverse(Quaternion.Euler(0f, anchor.transform.eulerAngles.y, 0f));
  HutBlueprint bp = new HutBlueprint();
  foreach (ZNetView z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
  {
   if (!z.IsValid() || z.GetComponent<Character>() != null || z.GetComponent<ItemDrop>() != null) continue;
   if (z.GetComponent<Piece>() == null && z.GetComponent<Plant>() == null && z.GetComponent<Pickable>() == null) continue;
   // Objects whose ZDO carries vc_defenseTest are left out of the capture.
   if (z.GetZDO().GetBool("vc_defenseTest")) continue;
   // Parts must lie within 12 m vertically and within the radius horizontally.
   Vector3 d = z.transform.position - origin; if (Math.Abs(d.y) > 12f || new Vector2(d.x,d.z).magnitude > radius) continue;
   // The prefab comes from the ZDO's prefab hash. A placed composite hut is skipped so it is not
   // captured into itself.
   GameObject prefab = ZNetScene.instance.GetPrefab(z.GetZDO().GetPrefab()); if (prefab == null || prefab.name == Name) continue;
   bp.parts.Add(new HutPart { prefab = prefab.name, position = inverse*d, rotation = inverse*z.transform.rotation, scale = z.transform.lossyScale });
  }
  // An empty capture throws before any write, so the existing file is left untouched.
  if (bp.parts.Count == 0) throw new InvalidOperationException("No hut parts found.");
  bp.parts.Sort(delegate(HutPart a,HutPart b){ return StringComparer.Ordinal.Compare(a.prefab,b.prefab); });
  // Layout: an int count, then per part a length-prefixed string, three position floats, four
  // rotation floats (x, y, z, w) and three scale floats. Register reads the fields back in exactly
  // this order.
  using (MemoryStream ms=new MemoryStream()) using (BinaryWriter w=new BinaryWriter(ms)) { w.Write(bp.parts.Count); foreach(HutPart x in bp.parts) { w.Write(x.prefab); w.Write(x.position.x); w.Write(x.position.y); w.Write(x.position.z); w.Write(x.rotation.x); w.Write(x.rotation.y); w.Write(x.rotation.z); w.Write(x.rotation.w); w.Write(x.scale.x); w.Write(x.scale.y); w.Write(x.scale.z); } w.Flush(); bp.data = Convert.ToBase64String(ms.ToArray()); }
  // The JSON holds both the readable parts list and the base64 data.
  File.WriteAllText(BlueprintPath, JsonUtility.ToJson(bp, true));
  Plugin.Instance.Log("GATHERER HUT CAPTURE parts="+bp.parts.Count+" radius="+radius+" origin="+origin+" file="+BlueprintPath);
  Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Captured "+bp.parts.Count+" hut/plant parts. Original build preserved.");
 }
 internal static void Register(Transform storage)
 {
  // Without the embedded resource, Register returns and no hut is registered.
  Stream s = typeof(GathererHut).Assembly.GetManifestResourceStream("VillageCompanion.GathererHut.json"); if (s == null) return;
  HutBlueprint bp; using (StreamReader r=new StreamReader(s)) bp=JsonUtility.FromJson<HutBlueprint>(r.ReadToEnd());
  // When data is present, it replaces the parts list. A count outside 1 to 2000 throws before any
  // part is read.
  if (bp!=null && !string.IsNullOrEmpty(bp.data)) { bp.parts=new List<HutPart>(); using (BinaryReader r=new BinaryReader(new MemoryStream(Convert.FromBase64String(bp.data)))) { int c=r.ReadInt32(); if (c<1 || c>2000) throw new InvalidOperationException("Invalid hut part count"); for (int i=0;i<c;i++) bp.parts.Add(new HutPart { prefab=r.ReadString(), position=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()), rotation=new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle()), scale=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()) }); } }
  if (bp==null || bp.parts==null || bp.parts.Count==0) throw new InvalidOperationException("Empty hut blueprint");
  // This fixed offset is subtracted from every stored part position below.
  Vector3 bpOrigin = new Vector3(-0.145f,0f,-3.65f);
  GameObject root = new GameObject(Name); root.transform.SetParent(storage,false);
  try {
   // A missing part prefab throws. The catch destroys the root and rethrows, so no half-built hut
   // remains in the scene.
   foreach(HutPart part in bp.parts) { GameObject asset=ZNetScene.instance.GetPrefab(part.prefab); if(asset==null) throw new InvalidOperationException("Missing hut asset "+part.prefab); GameObject g=UnityEngine.Object.Instantiate(asset,root.transform,false); g.transform.localPosition=part.position-bpOrigin; g.transform.localRotation=part.rotation; g.transform.localScale=part.scale; DevBuilder.StripScripts(g,part.prefab); g.SetActive(true); }
   Piece piece=root.AddComponent<Piece>(); piece.m_name="Gatherer's Hut"; piece.m_description="Press E to assign one or two owned Haulers and choose biome or sample gathering. Output arrives each morning; one worker gives half yield. Keep the hut loaded across dawn."; piece.m_category=Piece.PieceCategory.Misc; piece.m_enabled=true; piece.m_canBeRemoved=true; piece.m_clipEverything=true; piece.m_resources=new[]{new Piece.Requirement{m_resItem=ObjectDB.instance.GetItemPrefab("Mushroom").GetComponent<ItemDrop>(),m_amount=4,m_recover=true},new Piece.Requirement{m_resItem=ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(),m_amount=10,m_recover=true}}; piece.m_icon=ObjectDB.instance.GetItemPrefab("Mushroom").GetComponent<ItemDrop>().m_itemData.GetIcon();
   // An output container of 4 by 2, giving 8 slots, that is not destroyed when empty and starts
   // with no items.
   root.AddComponent<ZNetView>().m_persistent=true; Container container=root.AddComponent<Container>(); container.m_name="Gatherer's Hut output"; container.m_width=4; container.m_height=2; container.m_autoDestroyEmpty=false; container.m_defaultItems=new DropTable(); container.m_open=null; container.m_closed=null;
   WearNTear wnt=root.AddComponent<WearNTear>(); wnt.m_health=500f; wnt.m_noRoofWear=true; wnt.m_supports=false;
   root.AddComponent<GathererHutJob>();
   ZNetScene.instance.m_prefabs.Add(root); ((Dictionary<int,GameObject>)AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs").GetValue(ZNetScene.instance))[StringExtensionMethods.GetStableHashCode(Name)]=root;
   // Earlier entries with the same name are removed first, so a repeated Register leaves one hut
   // in the hammer table.
   PieceTable table=ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces; table.m_pieces.RemoveAll(delegate(GameObject p){ return p!=null && p.name==Name; }); table.m_pieces.Add(root);
   // The dev copy is cloned after all components are added, so it carries them too. It has no
   // resources and refreshes the catalog.
   GameObject dev=UnityEngine.Object.Instantiate(root,storage,false); dev.name="VC_Dev_GathererHut"; dev.GetComponent<Piece>().m_resources=new Piece.Requirement[0]; ZNetScene.instance.m_prefabs.Add(dev); ((Dictionary<int,GameObject>)AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs").GetValue(ZNetScene.instance))[StringExtensionMethods.GetStableHashCode(dev.name)]=dev; DevBuilder.Catalog.Add(dev); DevBuilder.Filter("",0);
   Plugin.Instance.Log("GATHERER HUT READY parts="+bp.parts.Count+" renderers="+root.GetComponentsInChildren<Renderer>(true).Length);
  } catch { UnityEngine.Object.Destroy(root); throw; }
 }
}
/// <summary>
/// Waits for the player and the dev table, then, only in "VillagerFlatTest", spawns the hut and
/// checks for one persistent network view, one Piece, exactly 110 direct children, and visible
/// renderers and colliders. It then moves the player 9 m along z facing back toward the hut. Any
/// failure is logged, not thrown.
/// </summary>
public sealed class HutPlacementTest : MonoBehaviour
{
 System.Collections.IEnumerator Start()
 {
  while(Player.m_localPlayer==null || DevBuilder.Table==null) yield return null;
  if(ZNet.instance.GetWorldName()!="VillagerFlatTest") yield break;
  yield return new WaitForSeconds(5);
  // The config flag is bound, set to false and saved before the test runs.
  Plugin.Instance.Config.Bind("Diagnostics","TestGathererHut",false,"One-time composite hut placement in VillagerFlatTest.").Value=false; Plugin.Instance.Config.Save();
  try{ GameObject prefab=ZNetScene.instance.GetPrefab("VC_GathererHut"); if(prefab==null) throw new Exception("Hut prefab missing"); Vector3 p=new Vector3(-240f,37.65f,-62f); float g; ZoneSystem.instance.GetGroundHeight(p,out g); p.y=g; GameObject hut=UnityEngine.Object.Instantiate(prefab,p,Quaternion.identity); ZNetView z=hut.GetComponent<ZNetView>(); if(z==null || !z.IsValid() || !z.m_persistent || hut.GetComponentsInChildren<ZNetView>(true).Length!=1 || hut.GetComponentsInChildren<Piece>(true).Length!=1 || hut.transform.childCount!=110) throw new Exception("Composite/network invariant failed"); z.GetZDO().Set("vc_gathererPreview",true); int visible=0; foreach(Renderer r in hut.GetComponentsInChildren<Renderer>()) if(r.enabled) visible++; if(visible==0 || hut.GetComponentsInChildren<Collider>().Length==0) throw new Exception("Missing visuals/collision"); Player player=Player.m_localPlayer; Vector3 standing=p+new Vector3(0f,0f,9f); standing.y=g+0.2f; player.transform.position=standing; player.GetComponent<Rigidbody>().position=standing; Quaternion look=Quaternion.Euler(0f,180f,0f); player.transform.rotation=look; player.GetComponent<Rigidbody>().rotation=look; AccessTools.Field(typeof(Character),"m_lookYaw").SetValue(player,look); AccessTools.Field(typeof(Character),"m_lookDir").SetValue(player,look*Vector3.forward); AccessTools.Field(typeof(Player),"m_lookPitch").SetValue(player,12f); DevBuilder.Filter("Gatherer",0); Plugin.Instance.Log("GATHERER HUT TEST PASS parts=110 single persistent network object; visibleRenderers="+visible+" colliders="+hut.GetComponentsInChildren<Collider>().Length+" position="+p); }
  catch(Exception e){ Plugin.Instance.Log("GATHERER HUT TEST ERROR "+e); }
 }
}
/// <summary>
/// After the same waits, captures with a 6 m radius around the valid piece nearest the player,
/// among those closer than 16 m, skipping defense-test objects.
/// </summary>
public sealed class HutCaptureTest : MonoBehaviour
{
 System.Collections.IEnumerator Start()
 {
  while(Player.m_localPlayer==null || DevBuilder.Table==null) yield return null;
  if(ZNet.instance.GetWorldName()!="VillagerFlatTest") yield break;
  yield return new WaitForSeconds(5);
  ConfigEntry<bool> once=Plugin.Instance.Config.Bind("Diagnostics","CaptureGathererHut",false,"One-time capture of the hut beside the player in VillagerFlatTest.");
  once.Value=false; Plugin.Instance.Config.Save();
  ZNetView anchor=null; float best=16f;
  foreach(ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) { if(!v.IsValid() || v.GetComponent<Piece>()==null || v.GetZDO().GetBool("vc_defenseTest")) continue; float d=Vector3.Distance(v.transform.position,Player.m_localPlayer.transform.position); if(d<best){best=d;anchor=v;} }
  try{ if(anchor==null) throw new InvalidOperationException("No placed hut beside the player"); GathererHut.CaptureAt(anchor,6f); }
  catch(Exception e){ Plugin.Instance.Log("GATHERER HUT CAPTURE ERROR "+e); }
 }
}
internal static class GathererRules
{
 internal static readonly string[] Samples={"Mushroom","MushroomYellow","MushroomBlue","Raspberry","Blueberries","Cloudberry","Dandelion","Thistle"};
 /// <summary>
 /// Members are clamped to 1 to 4, so 1 member gives 6, 3 give 10, and 4 or more give 12. Zero or
 /// negative members also give 6.
 /// </summary>
 internal static int Daily(int members){ return 6+2*(Mathf.Clamp(members,1,4)-1); }
 /// <summary>
 /// Three days of Daily output, for example 18 for one member.
 /// </summary>
 internal static int Capacity(int members){ return Daily(members)*3; }
 /// <summary>
 /// Workers are clamped to 0 to 2. Daily is always even, so one worker yields exactly half: for
 /// example, 6 becomes 3. Zero workers yield 0.
 /// </summary>
 internal static int MorningYield(int members,int workers){ return Daily(members)*Mathf.Clamp(workers,0,2)/2; }
 internal static string[] Biome(Heightmap.Biome biome){ switch(biome){ case Heightmap.Biome.Meadows:return new[]{"Mushroom","Raspberry","Dandelion"}; case Heightmap.Biome.BlackForest:return new[]{"Mushroom","Blueberries","Thistle"}; case Heightmap.Biome.Plains:return new[]{"Cloudberry"}; case Heightmap.Biome.Swamp:return new[]{"Thistle"}; case Heightmap.Biome.Mistlands:return new[]{"MushroomJotunPuffs","MushroomMagecap"}; default:return new string[0]; } }
 /// <summary>
 /// Progress grows only with exactly two workers and stock below cap, and stays capped at interval.
 /// For example, progress 50, dt 30 and interval 60 give 60. Otherwise progress is held, only
 /// lowered to interval if it was above it.
 /// </summary>
 internal static double Advance(double progress,double dt,int workers,int stock,int cap,double interval){ return workers==2 && stock<cap ? Math.Min(interval,Math.Max(0,progress)+Math.Max(0,dt)) : Math.Min(progress,interval); }
}
}
