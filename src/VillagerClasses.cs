/*
 * Defines five villager classes, stores the chosen key in the villager's ZDO under "vc_class", and
 * shows it as a world icon and as an inventory panel. Get reads that key, maps an older "vc_mode"
 * value when it is absent, and falls back to defender. Set writes only when the caller owns the
 * ZDO and may control the villager. VillagerClassIcon writes the resolved class once for owners
 * and then draws the class item's icon above the head each frame, using a composited
 * shield-and-spear sprite for defenders. VillagerClassUI builds a class panel next to the
 * container window whenever the open container belongs to a villager.
 */
namespace VillageCompanion
{ using System;
  using TMPro;
  using UnityEngine;
  using UnityEngine.UI;
  internal static class VillagerClasses
  { internal static readonly string[] Keys={"defender","harvest","haul","mine","animal"}, Names={"Defender","Harvester","Hauler","Miner","Animal keeper"}, Items={"ShieldWood","Cultivator","Wood","PickaxeAntler","TrophyBoar"};
    static Sprite defenderIcon;
    internal static Sprite DefenderIcon()
    { if(defenderIcon!=null)return defenderIcon;
      GameObject shield=ObjectDB.instance.GetItemPrefab("ShieldWood"),spear=ObjectDB.instance.GetItemPrefab("SpearFlint");
      // A missing prefab returns null without caching anything, so later calls try again.
      if(shield==null||spear==null)return null;
      Texture2D texture=new Texture2D(128,128,TextureFormat.RGBA32,false);Color[] pixels=new Color[128*128];
      // The spear fills the whole 128 canvas first; the shield is drawn over it at (6,8), scaled
      // to 72 pixels.
      Overlay(pixels,spear.GetComponent<ItemDrop>().m_itemData.GetIcon(),0,0,128);
      Overlay(pixels,shield.GetComponent<ItemDrop>().m_itemData.GetIcon(),6,8,72);
      int left=128,bottom=128,right=-1,top=-1;
      // Finds the bounding box of pixels with alpha above .02; if none exist, right stays -1 and
      // centring is skipped.
      for(int y=0;y<128;y++)for(int x=0;x<128;x++) if(pixels[y*128+x].a>.02f){left=Math.Min(left,x);bottom=Math.Min(bottom,y);right=Math.Max(right,x);top=Math.Max(top,y);}
      if(right>=left)
      { int destinationX=(127-left-right)/2,destinationY=(127-bottom-top)/2;Color[] centered=new Color[pixels.Length];
        for(int y=bottom;y<=top;y++)for(int x=left;x<=right;x++)centered[(y+destinationY)*128+x+destinationX]=pixels[y*128+x];pixels=centered;
      }
      texture.SetPixels(pixels);texture.Apply();texture.name="VC_DefenderShieldSpear";
      // 128 pixels per unit makes the sprite one world unit wide.
      defenderIcon=Sprite.Create(texture,new Rect(0,0,128,128),new Vector2(.5f,.5f),128);return defenderIcon;
    }
    static void Overlay(Color[] target,Sprite source,int left,int bottom,int size)
    { RenderTexture previous=RenderTexture.active;RenderTexture temporary=RenderTexture.GetTemporary(source.texture.width,source.texture.height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);Texture2D readable=null;
      try
      { Graphics.Blit(source.texture,temporary);RenderTexture.active=temporary;
        readable=new Texture2D(source.texture.width,source.texture.height,TextureFormat.RGBA32,false);readable.ReadPixels(new Rect(0,0,readable.width,readable.height),0,0);readable.Apply();
        Rect rect=source.textureRect;
        // Samples at pixel centres inside the sprite's textureRect, so the size×size target maps
        // onto the sprite's own region of the texture.
        for(int y=0;y<size;y++)for(int x=0;x<size;x++)
        { Color sourcePixel=readable.GetPixelBilinear((rect.x+(x+.5f)*rect.width/size)/readable.width,(rect.y+(y+.5f)*rect.height/size)/readable.height),behind=target[(bottom+y)*128+left+x];
          // Source-over compositing: for example, a source alpha of .5 over an opaque pixel gives
          // alpha 1. Colours are weighted by alpha and then divided by the result.
          float alpha=sourcePixel.a+behind.a*(1-sourcePixel.a);
          // Pixels where both layers are fully transparent are left alone, which avoids dividing
          // by zero.
          if(alpha>0)target[(bottom+y)*128+left+x]=new Color((sourcePixel.r*sourcePixel.a+behind.r*behind.a*(1-sourcePixel.a))/alpha,(sourcePixel.g*sourcePixel.a+behind.g*behind.a*(1-sourcePixel.a))/alpha,(sourcePixel.b*sourcePixel.a+behind.b*behind.a*(1-sourcePixel.a))/alpha,alpha);
        }
      }finally{RenderTexture.active=previous;RenderTexture.ReleaseTemporary(temporary);if(readable!=null)UnityEngine.Object.Destroy(readable);}
    }
    internal static string Get(Villager villager)
    { var zdo=villager.View==null?null:villager.View.GetZDO();
      if(zdo==null)return "defender";
      string key=zdo.GetString("vc_class",""); if(Array.IndexOf(Keys,key)>=0)return key;
      // Legacy mapping: "farm" becomes harvest, haul, mine and animal are kept as they are, and
      // anything else, including the "guard" default, becomes defender.
      string legacyMode=zdo.GetString("vc_mode","guard");
      return legacyMode=="farm"?"harvest":(legacyMode=="haul"||legacyMode=="mine"||legacyMode=="animal")?legacyMode:"defender";
    }
    /// <summary>
    /// An unknown key shows the first name, Defender.
    /// </summary>
    internal static string Name(string key){int index=Array.IndexOf(Keys,key);return Names[index<0?0:index];}
    internal static bool Set(Villager villager,string key)
    { if(Array.IndexOf(Keys,key)<0||!villager.View.IsOwner()||!villager.CanControl)return false;
      // Only a real change resets the mode to guard and turns collect off; picking the current
      // class again leaves its work running.
      if(Get(villager)!=key){villager.SetMode("guard");villager.collect=false;}
      villager.View.GetZDO().Set("vc_class",key);villager.SaveNow();return true;
    }
  }
  /// <summary>Shows the villager's class item as an icon above its head.</summary>
  public sealed class VillagerClassIcon : MonoBehaviour
  { Villager villager;GameObject icon;SpriteRenderer image;string previous;
    void Awake(){villager=GetComponent<Villager>();}
    void Start()
    { if(villager==null||villager.View==null||!villager.View.IsOwner()||villager.View.GetZDO()==null||villager.View.GetZDO().GetString("vc_class","")!="")return;
      villager.View.GetZDO().Set("vc_class",VillagerClasses.Get(villager));
    }
    void LateUpdate()
    { if(villager==null||villager.Human==null||ObjectDB.instance==null||Camera.main==null)return;
      if(icon==null){icon=new GameObject("VillagerClassIcon");icon.transform.SetParent(transform,false);image=icon.AddComponent<SpriteRenderer>();}
      string key=VillagerClasses.Get(villager);
      // The sprite is rebuilt when the class changes, or when it is still null, for example after
      // DefenderIcon returned null.
      if(previous!=key||image.sprite==null)
      { GameObject item=ObjectDB.instance.GetItemPrefab(VillagerClasses.Items[Array.IndexOf(VillagerClasses.Keys,key)]);
        if(item!=null)image.sprite=key=="defender"?VillagerClasses.DefenderIcon():item.GetComponent<ItemDrop>().m_itemData.GetIcon();
        previous=key;
      }
      // The icon is hidden when the villager is dead, when the camera is 35 units or more away, or
      // while the vc_mineInside flag is set.
      icon.SetActive(!villager.Human.IsDead()&&Vector3.Distance(Camera.main.transform.position,transform.position)<35f&&(villager.View.GetZDO()==null||!villager.View.GetZDO().GetBool("vc_mineInside",false)));
      // Copying the camera's rotation keeps the icon facing the viewer, 2.65 units above the
      // villager's origin.
      icon.transform.position=transform.position+Vector3.up*2.65f;icon.transform.rotation=Camera.main.transform.rotation;
      // Scales the larger sprite side to .30 units; a one-unit defender sprite gets a scale of
      // .30.
      if(image.sprite!=null)icon.transform.localScale=Vector3.one*(.30f/Mathf.Max(image.sprite.bounds.size.x,image.sprite.bounds.size.y));
    }
  }
  /// <summary>Adds class controls to the villager's normal inventory window.</summary>
  public sealed class VillagerClassUI : MonoBehaviour
  { GameObject root;InventoryGui gui;Villager current;TextMeshProUGUI title,husbandry;GameObject husbandryPanel;TMP_FontAsset font;
    void Update()
    { if(gui!=InventoryGui.instance){if(root!=null)Destroy(root);root=null;gui=InventoryGui.instance;}
      // The open container is read by reflection, and only while the inventory is visible.
      Container container=gui==null||!InventoryGui.IsVisible()?null:(Container)VillagerInventory.CurrentContainer.GetValue(gui);
      current=container==null?null:container.GetComponent<Villager>();
      if(current==null){if(root!=null)root.SetActive(false);return;}
      if(root==null)Build();
      // Follow the container's top-right corner every refresh.
      root.SetActive(true);root.GetComponent<RectTransform>().position=gui.m_container.TransformPoint(new Vector3(gui.m_container.rect.xMax+12f,gui.m_container.rect.yMax-10f,0f));
      husbandryPanel.SetActive(VillagerClasses.Get(current)=="animal");
      if(husbandryPanel.activeSelf)husbandry.text=current.GetComponent<VillagerHauler>().HusbandryReport();
      title.text="Class: "+VillagerClasses.Name(VillagerClasses.Get(current));
      // Buttons are enabled only under the same owner and control conditions that Set checks.
      foreach(Button button in root.GetComponentsInChildren<Button>())button.interactable=current.CanControl&&current.View.IsOwner();
    }
    GameObject Box(string name,Transform parent,Vector2 size,Vector2 pos)
    { GameObject o=new GameObject(name,typeof(RectTransform),typeof(Image));o.transform.SetParent(parent,false);RectTransform r=o.GetComponent<RectTransform>();r.anchorMin=r.anchorMax=r.pivot=new Vector2(.5f,.5f);r.sizeDelta=size;r.anchoredPosition=pos;
      o.GetComponent<Image>().color=new Color(.2f,.14f,.08f,.98f);return o;
    }
    TextMeshProUGUI Text(Transform parent,string value,Vector2 size,Vector2 pos,float fontSize)
    { GameObject o=new GameObject("Label",typeof(RectTransform),typeof(TextMeshProUGUI));o.transform.SetParent(parent,false);RectTransform r=o.GetComponent<RectTransform>();r.anchorMin=r.anchorMax=new Vector2(.5f,.5f);r.sizeDelta=size;r.anchoredPosition=pos;
      TextMeshProUGUI text=o.GetComponent<TextMeshProUGUI>();if(font!=null)text.font=font;text.text=value;text.fontSize=fontSize;text.color=new Color(1,.78f,.30f);text.alignment=TextAlignmentOptions.Center;text.raycastTarget=false;return text;
    }
    void Build()
    { // Use the game window's font.
      // Falls back to the default TMP font if no label in the window has one.
      foreach(TextMeshProUGUI source in gui.GetComponentsInChildren<TextMeshProUGUI>(true))if(source.font!=null){font=source.font;break;}
      root=Box("VillagerClasses",gui.m_container.parent,new Vector2(220,390),Vector2.zero);root.GetComponent<RectTransform>().pivot=new Vector2(0,1);
      husbandryPanel=Box("HusbandryReport",root.transform,new Vector2(360,390),new Vector2(-300,-400));
      Text(husbandryPanel.transform,"Husbandry area",new Vector2(340,35),new Vector2(0,165),22);
      husbandry=Text(husbandryPanel.transform,"",new Vector2(330,315),new Vector2(0,-15),18);husbandry.alignment=TextAlignmentOptions.TopLeft;husbandry.richText=false;husbandry.enableAutoSizing=true;husbandry.fontSizeMin=13;husbandry.fontSizeMax=18;
      title=Text(root.transform,"Class",new Vector2(210,40),new Vector2(0,165),22);
      for(int i=0;i<VillagerClasses.Keys.Length;i++)
      { string key=VillagerClasses.Keys[i];GameObject o=Box(key,root.transform,new Vector2(195,42),new Vector2(0,112-i*49));Button b=o.AddComponent<Button>();b.targetGraphic=o.GetComponent<Image>();CommandMenu.StyleButton(b);Text(o.transform,VillagerClasses.Names[i],new Vector2(185,40),Vector2.zero,21);
        // key is declared inside the loop, so each listener keeps its own class.
        b.onClick.AddListener(()=>{if(current!=null&&VillagerClasses.Set(current,key))VillagerInventory.Notice("Class set to "+VillagerClasses.Name(key)+". Use > to assign work.");});
      }
      Text(root.transform,"Changing class stops work.\nHarvester: cultivator\nMiner: pickaxe",new Vector2(210,70),new Vector2(0,-150),16);
    }
    /// <summary>
    /// The panel is parented under the game window rather than this object, so it has to be
    /// destroyed explicitly.
    /// </summary>
    void OnDestroy(){if(root!=null)Destroy(root);}
  }
}
