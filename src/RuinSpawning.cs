/*
 * Occasionally spawns a villager at a generated ruin near the local player. TrySpawn filters
 * placed ruin locations by name, range and biome, then tries them in a random rotation until one
 * passes the villager cap and piece checks. TryGroundNear then supplies a clear, level, dry spot
 * for Plugin.SpawnAt.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VillageCompanion
{
  internal static class RuinSpawning
  {
    
    /// <summary>
    /// Prefix match ignoring case, so suffixed variants also count; null or empty names return
    /// false.
    /// </summary>
    internal static bool IsRuinName(string name)
    {
      return !string.IsNullOrEmpty(name) && (
        name.StartsWith("WoodHouse", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("WoodFarm", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("WoodVillage", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("StoneHouse", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("StoneTowerRuins", StringComparison.OrdinalIgnoreCase));
    }
    internal static void TrySpawn(Plugin plugin, float chance, int cap)
    {
      
      // chance is a percentage: with 30, only rolls below 30 go on; zero or less never does.
      if (UnityEngine.Random.Range(0f, 100f) >= chance) return;
      // Starting at random index s and wrapping visits each candidate once (4 candidates, s=2:
      // 2,3,0,1). A ruin is skipped when living villagers within 100 reach cap, when any piece in
      // the scan radius has a creator, or when this client owns none of its wall or floor pieces.
      // The radius is exterior+10 clamped to 15..40, so exterior 8 gives 18. The first spawn ends
      // the loop.
      var near=new List<ZoneSystem.LocationInstance>(); foreach(var n in ZoneSystem.instance.GetLocationList()){var z=n; if(!z.m_placed||z.m_location==null||!IsRuinName(z.m_location.m_prefabName))continue; if(Vector3.Distance(z.m_position,Player.m_localPlayer.transform.position)>110f||Heightmap.FindBiome(z.m_position)!=Heightmap.Biome.Meadows)continue; near.Add(z);} if(near.Count==0)return; int s=UnityEngine.Random.Range(0,near.Count); for(int a=0;a<near.Count;a++){var z=near[(s+a)%near.Count]; int c=0; foreach(var v in plugin.villagers) if(v!=null&&!v.Human.IsDead()&&Vector3.Distance(v.transform.position,z.m_position)<100f)c++; if(c>=cap)continue; var list=new List<Piece>(); Piece.GetAllPiecesInRadius(z.m_position,Mathf.Clamp(z.m_location.m_exteriorRadius+10f,15f,40f),list); Piece marker=null;bool blocked=false;foreach(var p in list){if(p.GetCreator()!=0L){blocked=true;break;}var n=p.gameObject.name; if(n.StartsWith("wood_",StringComparison.OrdinalIgnoreCase)||n.StartsWith("woodwall",StringComparison.OrdinalIgnoreCase)||n.StartsWith("stone_wall",StringComparison.OrdinalIgnoreCase)||n.StartsWith("stone_floor",StringComparison.OrdinalIgnoreCase)){var view=p.GetComponent<ZNetView>();if(view!=null&&view.IsOwner())marker=p;}} if(blocked||marker==null)continue; Vector3 ground; if(!TryGroundNear(marker.transform.position,3f,12f,out ground))continue; if(Vector3.Distance(ground,Player.m_localPlayer.transform.position)<15f||Heightmap.FindBiome(ground)!=Heightmap.Biome.Meadows)continue; plugin.SpawnAt(ground,"ruin:"+z.m_location.m_prefabName);break;}
    }
    internal static bool TryGroundNear(Vector3 center,float minDistance,float maxDistance,out Vector3 position)
    {
      // Up to 16 random samples in the ring minDistance..maxDistance; position stays zero on
      // failure.
      position=Vector3.zero; for(int attempt=0;attempt<16;attempt++){
        float angle=UnityEngine.Random.Range(0f,Mathf.PI*2f), distance=UnityEngine.Random.Range(minDistance,maxDistance);
        var p=center+new Vector3(Mathf.Cos(angle)*distance,0f,Mathf.Sin(angle)*distance);
        if(!ZoneSystem.instance.GetGroundHeight(p,out float height)) continue;
        p.y=height; if(p.y<=ZoneSystem.instance.m_waterLevel+.3f) continue; RaycastHit hit;
        // Needs terrain within 2 units above or below the point, with normal.y at least 0.65
        // (slopes up to about 49 degrees).
        if(!Physics.Raycast(p+Vector3.up*2f,Vector3.down,out hit,4f,LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore)||hit.normal.y<.65f) continue;
        p=hit.point+Vector3.up*.15f;
        // Rejects the spot if a 0.3-radius capsule from 0.4 to 1.6 up overlaps pieces, static
        // geometry or characters.
        if(Physics.CheckCapsule(p+Vector3.up*.4f,p+Vector3.up*1.6f,.3f,LayerMask.GetMask("piece","Default","static_solid","character"),QueryTriggerInteraction.Ignore)) continue;
        position=p; return true;
      } return false;
    }
  }
}
