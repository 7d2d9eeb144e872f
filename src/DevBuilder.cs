/*
 * Builds a developer-only build tool by cloning the hammer item and giving the clone its own piece
 * table. The table is filled with copies of scene prefabs and loaded world locations, each turned
 * into a free, removable piece. Register resets all shared state, registers the tool with ObjectDB
 * and ZNetScene, and fills Catalog from Table. Filter then rebuilds Table.m_pieces from Catalog
 * for one search text and page. Harmony patches waive requirements for "VC_Dev_" pieces while the
 * tool is held, alter the table's availability update, and block player input while the IMGUI
 * catalog window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion
{
    /// <summary>
    /// Developer-only placement catalogue backed by vanilla PieceTable data and normal engine ownership.
    /// </summary>
    internal static class DevBuilder
    {
        /// <summary>
        /// Holding matches the held item's drop prefab against this name. Its stable hash keys the
        /// ObjectDB and ZNetScene entries.
        /// </summary>
        internal const string Name = "VC_DevBuilder";
        /// <summary>
        /// Holds the full, unfiltered list of dev pieces. Table.m_pieces holds only the current
        /// filtered page, so Filter always reads from here.
        /// </summary>
        internal static readonly List<GameObject> Catalog = new List<GameObject>();
        /// <summary>
        /// Stays null until Register runs; Filter returns 1 and does nothing while it is null.
        /// </summary>
        internal static PieceTable Table;

        /// <summary>
        /// Location assets loaded by Register are kept here so the next Register can release them
        /// before loading again.
        /// </summary>
        private static readonly List<SoftReferenceableAssets.SoftReference<GameObject>> LoadedLocations =
            new List<SoftReferenceableAssets.SoftReference<GameObject>>();
        /// <summary>
        /// Keys already turned into pieces: a prefab name, or "location_" plus a location name. Add
        /// skips any key that is already in this set.
        /// </summary>
        private static readonly HashSet<string> Added = new HashSet<string>();
        /// <summary>
        /// Reflection handle on the private m_rightItem field, read by Holding.
        /// </summary>
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        /// <summary>
        /// The hammer's first icon, captured in Register before any Add call and used when a piece
        /// has no icon of its own.
        /// </summary>
        private static Sprite fallback;

        internal static bool Holding(Player player)
        {
            // A null player yields false instead of reading the field.
            ItemDrop.ItemData right = player == null ? null : (ItemDrop.ItemData)RightItem.GetValue(player);
            return right != null && right.m_dropPrefab != null && right.m_dropPrefab.name == Name;
        }

        internal static void Register(Transform root)
        {
            // References are released before the list is cleared, so a repeated Register does not
            // keep earlier location assets loaded.
            foreach (SoftReferenceableAssets.SoftReference<GameObject> location in LoadedLocations) location.Release();
            LoadedLocations.Clear();
            Added.Clear();
            Catalog.Clear();

            GameObject prefab = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("Hammer"), root, false);
            prefab.name = Name;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // The item data is cloned, then its shared data is shallow-copied with
            // MemberwiseClone, so the name and description edits below do not touch the real
            // hammer. Nested objects stay shared after a shallow copy, which is why the attack and
            // the piece table are copied separately further down.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", AccessTools.all).Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData.m_shared.m_name = "Developer Builder";
            drop.m_itemData.m_shared.m_description =
                "Free placement of buildings, plants, wild resources and decorative world structures. Spawn only: spawn VC_DevBuilder. World structures are static copies; dungeon interiors are not generated.";
            drop.m_itemData.m_shared.m_useDurability = false;
            // Attack.Clone is invoked through reflection so that zeroing the stamina cost affects
            // only this tool.
            drop.m_itemData.m_shared.m_attack = (Attack)typeof(Attack).GetMethod("Clone", AccessTools.all)
                .Invoke(drop.m_itemData.m_shared.m_attack, null);
            drop.m_itemData.m_shared.m_attack.m_attackStamina = 0f;
            // Holding recognises the tool by this drop prefab's name.
            drop.m_itemData.m_dropPrefab = prefab;

            // The hammer's table is copied, and then each list is replaced, so the hammer's own
            // pieces and categories are never modified.
            Table = UnityEngine.Object.Instantiate(drop.m_itemData.m_shared.m_buildPieces);
            Table.name = "VC_DevBuilderPieces";
            Table.m_pieces = new List<GameObject>();
            Table.m_categories = new List<Piece.PieceCategory>();
            Table.m_categoryLabels = new List<string>();
            // Each label's index becomes its PieceCategory value (0 to 7). Add and Filter rely on
            // the same indices, and Filter uses eight buckets.
            string[] labels = {"Buildings", "Crafting", "Furniture", "Plants", "Wild resources", "Trees", "Rocks & props", "World structures"};
            for (int i = 0; i < labels.Length; i++)
            {
                Table.m_categories.Add((Piece.PieceCategory)i);
                Table.m_categoryLabels.Add(labels[i]);
            }
            Table.m_canRemovePieces = true;
            Table.m_hideAdvancedMenu = false;
            drop.m_itemData.m_shared.m_buildPieces = Table;
            // This must be set before the Add calls below, which fall back to it.
            fallback = drop.m_itemData.m_shared.m_icons[0];
            RegisterNetwork(prefab);
            prefab.SetActive(true);
            ObjectDB.instance.m_items.Add(prefab);
            ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ObjectDB), "m_itemByHash").GetValue(ObjectDB.instance))[Name.GetStableHashCode()] = prefab;

            // The list is iterated as a copy because Add appends each clone to ZNetScene.m_prefabs
            // through RegisterNetwork. Sorting by ordinal name makes the catalog order
            // deterministic.
            List<GameObject> source = new List<GameObject>(ZNetScene.instance.m_prefabs);
            source.Sort(Compare);
            foreach (GameObject item in source)
            {
                // Skips dev copies left in ZNetScene by an earlier Register, the tool itself, and
                // all characters, items and projectiles.
                if (item == null || item.name.StartsWith("VC_Dev_") || item == prefab ||
                    item.GetComponent<Character>() || item.GetComponent<ItemDrop>() || item.GetComponent<Projectile>()) continue;
                Piece piece = item.GetComponent<Piece>();
                Pickable pickable = item.GetComponent<Pickable>();
                bool plant = item.GetComponent<Plant>() != null;
                bool tree = item.GetComponent<TreeBase>() != null || item.GetComponent<TreeLog>() != null;
                // Repair and remove tools are dropped. An object that is not a piece, pickable,
                // plant or tree is kept only if it has a Destructible plus a Renderer and a
                // Collider somewhere in its children, including inactive ones.
                if (piece && (piece.m_repairPiece || piece.m_removePiece) ||
                    !piece && !pickable && !plant && !tree &&
                    (item.GetComponent<Destructible>() == null || item.GetComponentInChildren<Renderer>(true) == null ||
                     item.GetComponentInChildren<Collider>(true) == null)) continue;
                // Tests run in order, so the first match wins. A prefab with both Plant and
                // Pickable goes to 3, a non-piece Destructible rock goes to 6, a Crafting piece
                // goes to 1, and a piece in any other category not named here goes to 0.
                int category = plant ? 3 : pickable ? 4 : tree ? 5 : !piece ? 6 :
                    piece.m_category == Piece.PieceCategory.Crafting ? 1 :
                    piece.m_category == Piece.PieceCategory.Furniture ? 2 : 0;
                Add(item, item.name, category, root, false);
            }

            // Without a ZoneSystem, world structures are left out and the catalog holds only scene
            // prefabs.
            if (ZoneSystem.instance != null)
            {
                foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
                {
                    if (string.IsNullOrEmpty(location.m_prefabName) || Added.Contains("location_" + location.m_prefabName)) continue;
                    SoftReferenceableAssets.SoftReference<GameObject> reference = location.m_prefab;
                    if (!reference.IsValid) continue;
                    // A failed load releases the reference inside its own guarded try, logs the
                    // error and moves on to the next location, so one bad location does not stop
                    // Register.
                    try
                    {
                        reference.Load();
                        GameObject preloaded = reference.Asset;
                        if (preloaded != null)
                        {
                            // Locations go to category 7 and are marked decorative, so Add strips
                            // their scripts.
                            Add(preloaded, "location_" + location.m_prefabName, 7, root, true);
                            LoadedLocations.Add(reference);
                        }
                        else reference.Release();
                    }
                    catch (Exception error)
                    {
                        try { reference.Release(); } catch {}
                        Plugin.Instance.Log("Dev Builder location skipped " + location.m_prefabName + ": " + error.Message);
                    }
                }
            }

            int largestCategory = 0;
            int[] counts = new int[labels.Length];
            // Every entry has a Piece, because Add guarantees one, and every category lies in 0 to
            // 7, so the index stays within counts.
            foreach (GameObject loaded in Table.m_pieces) counts[(int)loaded.GetComponent<Piece>().m_category]++;
            foreach (int count in counts) largestCategory = Math.Max(largestCategory, count);
            Plugin.Instance.Log("DEV BUILDER READY pieces=" + Table.m_pieces.Count + " categories=" + string.Join(",", counts) +
                " recipe=false durability=false");
            // Catalog is filled before Filter clears Table.m_pieces. Filter("", 0) matches every
            // item, because IndexOf of an empty string returns 0, and shows the first page.
            Catalog.AddRange(Table.m_pieces);
            Filter("", 0);
        }

        /// <summary>
        /// Returns the page count for the search text: the largest page count of any one category,
        /// and never less than 1.
        /// </summary>
        internal static int Filter(string search, int page)
        {
            if (Table == null) return 1;
            // Each category shows up to 90 pieces per page. For example, 200 matches in one
            // category give (200+89)/90 = 3 pages, and page 2 shows items 180 to 199. A category
            // with no items on the requested page adds nothing.
            const int pageSize = 90;
            var categorized = new List<GameObject>[8];
            for (int i = 0; i < 8; i++) categorized[i] = new List<GameObject>();
            foreach (GameObject item in Catalog)
            {
                // An item matches when its prefab name or its piece display name contains the
                // text, ignoring case.
                if (item.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 &&
                    item.GetComponent<Piece>().m_name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                categorized[(int)item.GetComponent<Piece>().m_category].Add(item);
            }
            int pages = 1;
            Table.m_pieces.Clear();
            foreach (var list in categorized)
            {
                pages = Math.Max(pages, (list.Count + pageSize - 1) / pageSize);
                for (int i = page * pageSize; i < Math.Min(list.Count, (page + 1) * pageSize); i++) Table.m_pieces.Add(list[i]);
            }
            // The private UpdateAvailablePiecesList is invoked through reflection so the open
            // build menu picks up the new page at once.
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.GetType().GetMethod("UpdateAvailablePiecesList", AccessTools.all).Invoke(Player.m_localPlayer, null);
            return pages;
        }

        /// <summary>
        /// Adds the prefab to the scene list and to the name-hash map. The indexer replaces any
        /// existing prefab with the same hash.
        /// </summary>
        private static void RegisterNetwork(GameObject prefab)
        {
            ZNetScene.instance.m_prefabs.Add(prefab);
            ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
                .GetValue(ZNetScene.instance))[prefab.name.GetStableHashCode()] = prefab;
        }
        /// <summary>
        /// A null entry is compared as an empty name, so it sorts first instead of throwing.
        /// </summary>
        private static int Compare(GameObject a, GameObject b) { return StringComparer.Ordinal.Compare(a == null ? "" : a.name, b == null ? "" : b.name); }

        /// <summary>
        /// A duplicate key returns without creating anything. Each new clone is named "VC_Dev_"
        /// plus the key, which the Harmony patches and Register's skip check look for.
        /// </summary>
        private static void Add(GameObject source, string key, int category, Transform root, bool decorative)
        {
            if (!Added.Add(key)) return;
            GameObject prefab = UnityEngine.Object.Instantiate(source, root, false);
            prefab.name = "VC_Dev_" + key;
            if (decorative) StripScripts(prefab, key);
            Piece piece = prefab.GetComponent<Piece>();
            // Objects that have no Piece get one, with m_clipEverything set.
            if (piece == null) { piece = prefab.AddComponent<Piece>(); piece.m_clipEverything = true; }
            // An empty piece name is replaced by the key with "location_" removed and underscores
            // turned into spaces. For example, "location_Foo_Bar" becomes "Foo Bar [Dev]".
            piece.m_name = (string.IsNullOrEmpty(piece.m_name) ? key.Replace("location_", "").Replace('_', ' ') : piece.m_name) + " [Dev]";
            piece.m_description = "Developer placement: " + key + (decorative ? "\nStatic structure copy; no dungeon generation or location events." : "\nNative object behavior.");
            piece.m_category = (Piece.PieceCategory)category;
            piece.m_enabled = true; piece.m_canBeRemoved = true;
            // No resources and no crafting station, so placement costs nothing.
            piece.m_resources = new Piece.Requirement[0]; piece.m_craftingStation = null;
            piece.m_cultivatedGroundOnly = false; piece.m_groundOnly = false; piece.m_vegetationGroundOnly = false;
            // Icon order: the piece's own icon, then the first icon of the pickable's item, then
            // the hammer fallback.
            if (piece.m_icon == null)
            {
                var pickable = source.GetComponent<Pickable>();
                var item = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
                piece.m_icon = item != null && item.m_itemData.m_shared.m_icons.Length > 0 ? item.m_itemData.m_shared.m_icons[0] : fallback;
            }
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view == null) view = prefab.AddComponent<ZNetView>();
            // Persistent views make placed copies save with the world.
            view.m_persistent = true;
            Pickable pickableComponent = prefab.GetComponent<Pickable>();
            if (pickableComponent != null)
            {
                pickableComponent.m_defaultPicked = false;
                // Pickables start unpicked: the private m_enabled field is set to 1 through
                // reflection, and the object hidden when picked is shown.
                AccessTools.Field(typeof(Pickable), "m_enabled").SetValue(pickableComponent, 1);
                if (pickableComponent.m_hideWhenPicked != null) pickableComponent.m_hideWhenPicked.SetActive(true);
            }
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null) { wear.m_noSupportWear = true; wear.m_noRoofWear = true; }
            RegisterNetwork(prefab);
            prefab.SetActive(true);
            Table.m_pieces.Add(prefab);
        }
        /// <summary>
        /// Destroys every MonoBehaviour in the hierarchy in an order that respects dependencies,
        /// then removes trigger colliders and all rigidbodies, leaving solid colliders and visuals.
        /// </summary>
        internal static void StripScripts(GameObject prefab, string key)
        {
            List<MonoBehaviour> scripts = new List<MonoBehaviour>(prefab.GetComponentsInChildren<MonoBehaviour>(true));
            while (scripts.Count > 0)
            {
                // Picks the first script that no other remaining script on the same GameObject
                // requires. Unity will not remove a component that another component requires, so
                // with B requiring A, A is only chosen after B is gone.
                int index = scripts.FindIndex(candidate => !scripts.Exists(other =>
                    other != candidate && other.gameObject == candidate.gameObject &&
                    Requires(other.GetType(), candidate.GetType())));
                // If every remaining script is required by another one, there is no valid order,
                // and the key is reported.
                if (index < 0) throw new InvalidOperationException("Cyclic component requirements in " + key);
                MonoBehaviour script = scripts[index];
                scripts.RemoveAt(index);
                UnityEngine.Object.DestroyImmediate(script);
            }
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) if (collider.isTrigger) UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody rb in prefab.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
        }
        /// <summary>
        /// Reads the private m_Type0 to m_Type2 fields of each RequireComponent attribute,
        /// including inherited ones. IsAssignableFrom lets a requirement on a base type match a
        /// derived dependency.
        /// </summary>
        private static bool Requires(Type owner, Type dependency)
        {
            foreach (object attributeObject in owner.GetCustomAttributes(typeof(RequireComponent), true))
            {
                RequireComponent attribute = (RequireComponent)attributeObject;
                foreach (string field in new[] { "m_Type0", "m_Type1", "m_Type2" })
                {
                    Type required = (Type)AccessTools.Field(typeof(RequireComponent), field).GetValue(attribute);
                    if (required != null && required.IsAssignableFrom(dependency)) return true;
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class DevBuilderFreeRequirements
    {
        // The original method is skipped and the result is forced to true only for "VC_Dev_"
        // pieces while the tool is held. Every other case runs normally.
        private static bool Prefix(Player __instance, Piece __0, ref bool __result)
        {
            if (!DevBuilder.Holding(__instance) || __0 == null || !__0.name.StartsWith("VC_Dev_")) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    internal static class DevBuilderAllKnown
    {
        /// <summary>
        /// Harmony's __2 and __3 are the third and fourth arguments of UpdateAvailable. They are
        /// overridden only when the call is for the dev table.
        /// </summary>
        private static void Prefix(PieceTable __instance, ref bool __2, ref bool __3)
        {
            if (__instance == DevBuilder.Table) { __2 = false; __3 = true; }
        }
    }

    /// <summary>
    /// Catalog window. BlockInput is static, so the TakeInput patch can read whether the window is
    /// open.
    /// </summary>
    public sealed class DevBuilderCatalogUI : MonoBehaviour
    {
        private bool open;
        private string search = "";
        private int page, pages = 1;
        internal static bool BlockInput;
        private void Update()
        {
            // Letting go of the tool closes the window. Opening it refreshes the table with the
            // kept search text and page.
            if (!DevBuilder.Holding(Player.m_localPlayer)) open = false;
            else if (Input.GetKeyDown(KeyCode.F8)) { open = !open; if (open) pages = DevBuilder.Filter(search, page); }
            BlockInput = open;
        }
        private void LateUpdate() { if (open) CommandMenu.ReleaseMenuCursor(); }

        private void OnGUI()
        {
            if (!DevBuilder.Holding(Player.m_localPlayer)) return;
            // While closed, a button at the same position opens the window and refreshes the
            // table.
            if (!open) { if (GUI.Button(new Rect(20f, 100f, 180f, 30f), "Builder catalog (F8)")) { open = true; pages = DevBuilder.Filter(search, page); } return; }
            GUI.Box(new Rect(20f, 100f, 400f, 155f), "Developer Builder catalog — F8 to close");
            if (GUI.Button(new Rect(375f, 102f, 40f, 25f), "X")) { open = false; return; }
            string text = GUI.TextField(new Rect(35f, 135f, 370f, 28f), search);
            // Page resets to 0 because a new search may have fewer pages than the current index.
            if (text != search) { search = text; page = 0; pages = DevBuilder.Filter(search, page); }
            GUI.Label(new Rect(145f, 175f, 160f, 25f), "Page " + (page + 1) + " / " + pages);
            // The buttons are drawn every frame, but the page changes only within 0 to pages minus
            // 1.
            if (GUI.Button(new Rect(35f, 175f, 95f, 28f), "Previous") && page > 0) { page--; pages = DevBuilder.Filter(search, page); }
            if (GUI.Button(new Rect(310f, 175f, 95f, 28f), "Next") && page + 1 < pages) { page++; pages = DevBuilder.Filter(search, page); }
            GUI.Label(new Rect(35f, 215f, 370f, 25f), "Search names, then close and right-click to build.");
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownPiece")]
    internal static class DevBuilderQuietUnlock
    {
        private static bool Prefix(Player __instance, Piece __0)
        {
            // Dev pieces are added straight into the private m_knownRecipes set and the original
            // is skipped. A repeated add is ignored by the set.
            if (__0 == null || !__0.name.StartsWith("VC_Dev_")) return true;
            ((HashSet<string>)AccessTools.Field(typeof(Player), "m_knownRecipes").GetValue(__instance)).Add(__0.m_name);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class DevBuilderCatalogInput
    {
        private static bool Prefix(ref bool __result)
        {
            // While the catalog is open, TakeInput reports false without running the original.
            if (!DevBuilderCatalogUI.BlockInput) return true;
            __result = false;
            return false;
        }
    }
}
