/*
 * Tints a selected villager by swapping recoloured material clones onto its mesh renderers, and
 * holds back player input while the command menu is open. The highlight component keeps each
 * renderer's original and cloned arrays, so ClearAppearance can put the originals back and destroy
 * the clones; OnDestroy runs the same cleanup. The Harmony prefixes check the CommandMenu and
 * DevBuilderCatalogUI flags on every call and skip or override the game's input, controls, mouse
 * look and cursor capture.
 */
using System.Collections.Generic;
using UnityEngine;
namespace VillageCompanion
{ public sealed class VillagerSelectionHighlight:MonoBehaviour
  { readonly List<Appearance> appearances=new List<Appearance>();
    void Awake()
    { Color highlight=new Color(1,.72f,.12f);
      // Passing true includes inactive children, and only skinned and plain mesh renderers are
      // tinted.
      Renderer[] renderers=GetComponentsInChildren<Renderer>(true);
      for(int i=0;i<renderers.Length;i++)
      { Renderer renderer=renderers[i]; if(!(renderer is SkinnedMeshRenderer||renderer is MeshRenderer)) continue;
        // The clone array matches the originals' length, and null slots stay null, so each index
        // still lines up when restoring.
        Material[] originals=renderer.sharedMaterials,highlighted=new Material[originals.Length];
        for(int material=0;material<originals.Length;material++)
        { Material original=originals[material]; if(original==null) continue;
          Material clone=new Material(original); clone.name=original.name+" (Villager selection)";
          string[] colorProperties={"_Color","_BaseColor","_SkinColor"};
          for(int property=0;property<colorProperties.Length;property++)
          { string name=colorProperties[property]; if(!clone.HasProperty(name)) continue;
            // Lerp at .65 moves each colour 65% toward the amber; white becomes (1, .818, .428).
            // The original alpha is put back so transparency is unchanged.
            Color tinted=Color.Lerp(clone.GetColor(name),highlight,.65f); tinted.a=clone.GetColor(name).a; clone.SetColor(name,tinted);
          }
          if(clone.HasProperty("_EmissionColor")){clone.EnableKeyword("_EMISSION");clone.SetColor("_EmissionColor",highlight*1.25f);}
          highlighted[material]=clone;
        }
        appearances.Add(new Appearance{Renderer=renderer,Originals=originals,Highlighted=highlighted}); renderer.sharedMaterials=highlighted;
      }
    }
    internal void ClearAppearance()
    { foreach(Appearance appearance in appearances)
      { if(appearance.Renderer!=null)
        { Material[] now=appearance.Renderer.sharedMaterials;
          // Only slots that still hold this component's clone are restored, so a material set by
          // other code after Awake is kept.
          for(int i=0;i<now.Length&&i<appearance.Highlighted.Length;i++) if(now[i]==appearance.Highlighted[i]) now[i]=appearance.Originals[i];
          appearance.Renderer.sharedMaterials=now;
        }
        foreach(Material clone in appearance.Highlighted) if(clone!=null) Destroy(clone);
      }
      // Clearing the list makes a second call, such as OnDestroy after an explicit clear, do
      // nothing.
      appearances.Clear();
    }
    void OnDestroy(){ClearAppearance();} sealed class Appearance{public Renderer Renderer; public Material[] Originals,Highlighted;}
  }
  [HarmonyLib.HarmonyPatch(typeof(ZInput))] internal static class CommandButtonBlock
  { static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    { string[] names={"GetButton","GetButtonDown","GetButtonUp"};
      for(int i=0;i<names.Length;i++){string name=names[i]; var method=HarmonyLib.AccessTools.Method(typeof(ZInput),name,new[]{typeof(string)}); if(method!=null) yield return method;}
    }
    static bool Prefix(string __0,ref bool __result)
    { if(!CommandMenu.BlockGameplay||(__0!="Attack"&&__0!="SecondaryAttack"&&__0!="Block"&&__0!="Use"&&__0!="Inventory"&&__0!="JoyUse"&&__0!="Menu"&&__0!="JoyMenu"))return true;
      __result=false;return false;
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(Player),"SetControls")] internal static class CommandControlsBlock
  { static void Prefix(ref UnityEngine.Vector3 movedir,ref bool attack,ref bool attackHold,ref bool secondaryAttack,ref bool secondaryAttackHold,ref bool block,ref bool blockHold)
    { if(!CommandMenu.BlockGameplay)return;attack=attackHold=secondaryAttack=secondaryAttackHold=block=blockHold=false;
      // Movement is zeroed only while choosing, so the player can still walk when gameplay alone
      // is blocked.
      if(CommandMenu.Choosing)movedir=UnityEngine.Vector3.zero;
    }
  }
  [HarmonyLib.HarmonyPatch(typeof(Player),"SetMouseLook")] internal static class CommandLookBlock
  { static bool Prefix(){return !CommandMenu.Choosing && !DevBuilderCatalogUI.BlockInput;}}
  [HarmonyLib.HarmonyPatch(typeof(GameCamera),"UpdateMouseCapture")] internal static class CommandCursor
  { [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)] static bool Prefix()
    { if(!CommandMenu.Choosing && !DevBuilderCatalogUI.BlockInput)return true;
      CommandMenu.ReleaseMenuCursor();return false;
    }
  }
}
