/*
 * Hooks character deaths and damage through Harmony to log defense-test results: test trolls are
 * spotted by a marker component, villagers by their Villager component. Each marked troll death
 * also bumps the shared InGameDefenseTests.TrollDeaths counter.
 */
namespace VillageCompanion;
using HarmonyLib; using UnityEngine; using System.Collections.Generic; using System.Linq;
/// <summary>
/// Empty tag; only its presence on a Character matters, letting both patches pick out test trolls.
/// </summary>
public sealed class DefenseTrollMarker:MonoBehaviour{}
[HarmonyPatch(typeof(Character),"OnDeath")]internal static class DefenseTestDeath{private static void Prefix(Character __instance){if(__instance.GetComponent<DefenseTrollMarker>()!=null){InGameDefenseTests.TrollDeaths++;Plugin.Instance.Log("DEFENSE TEST confirmed native troll death health="+__instance.GetHealth());}}}
/// <summary>
/// Prefix stores pre-hit health in __state, which Harmony passes to Postfix, so the troll log shows
/// health before and after the hit.
/// </summary>
[HarmonyPatch(typeof(Character),"ApplyDamage")]internal static class DefenseTestDamage{private static void Prefix(Character __instance,HitData __0,out float __state){__state=__instance.GetHealth();if(__instance.GetComponent<Villager>()!=null)Plugin.Instance.Log("DEFENSE DAMAGE npc="+__instance.m_name+" healthBefore="+__state+" damageBeforeFinalScale="+__0.GetTotalDamage()+" armor="+__instance.GetBodyArmor()+" attacker="+(__0.GetAttacker()==null?"none":__0.GetAttacker().m_name));}private static void Postfix(Character __instance,HitData __0,float __state){if(__instance!=null&&__instance.GetComponent<DefenseTrollMarker>()!=null)Plugin.Instance.Log("DEFENSE TEST troll hit health="+__state+" -> "+__instance.GetHealth()+" attacker="+(__0.GetAttacker()==null?"none":__0.GetAttacker().m_name));}}
