using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VillageCompanion
{
    /// <summary>
    /// Keeps one tribe list per world. The server holds the master copy, changes it only through
    /// Request, and saves it as a JSON file named after the world UID. Clients poll the server
    /// every 3 seconds over routed RPC and replace their local copy with each validated snapshot it
    /// sends back. Static members let other code query tribes and send actions without holding a
    /// reference to the component.
    /// </summary>
    public sealed class Tribes : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Send refuses to act while it is null.
        /// </summary>
        internal static Tribes Instance;
        /// <summary>
        /// On the server this is the master store; on a client it is the last snapshot received. It
        /// is swapped for a new object on world change, load, receive and rollback.
        /// </summary>
        internal static TribeStore State = new TribeStore();
        /// <summary>
        /// Last message for the local player. It is set by load failure, Send, Receive and local
        /// Reply.
        /// </summary>
        internal static string Feedback = "";
        /// <summary>
        /// Remembers which ZRoutedRpc instance holds the handlers, so Update can register them
        /// again when the game creates a new instance.
        /// </summary>
        private ZRoutedRpc routed;
        /// <summary>
        /// World UID whose tribes are loaded; a different UID triggers a full reset and reload.
        /// </summary>
        private long world;
        private float nextSync;
        private string path;
        /// <summary>
        /// ready gates Send and Request; loadFailed stops reload attempts until the world UID
        /// changes.
        /// </summary>
        private bool ready, loadFailed;
        /// <summary>
        /// Time of each sender's last throttled request, keyed by peer UID; cleared on world
        /// change.
        /// </summary>
        private readonly Dictionary<long, float> requests = new Dictionary<long, float>();
        /// <summary>
        /// Calls a non-public ZRoutedRpc method through reflection on every read.
        /// </summary>
        private long ServerID { get { return (long)AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID").Invoke(routed, null); } }

        /// <summary>
        /// Player ID 0 means no player. After Validate a player is in at most one tribe, so Find
        /// returns that tribe or null.
        /// </summary>
        internal static TribeRecord Of(long player)
        {
            if (player == 0) return null;
            return State.tribes.Find(t => t.members.Exists(m => m.id == player));
        }
        /// <summary>
        /// True only when both IDs are nonzero and b is in a's tribe; Share(a, a) is true for any
        /// tribe member.
        /// </summary>
        public static bool Share(long a, long b)
        {
            TribeRecord t = Of(a);
            return a != 0 && b != 0 && t != null && t.members.Exists(m => m.id == b);
        }
        /// <summary>
        /// Merges three sources and keeps the first name seen for each ID: on a client the server's
        /// list, then loaded Player objects, then peers whose character ZDO carries a playerID. The
        /// server skips State.online because Reply builds it from this method.
        /// </summary>
        internal static List<TribeMember> Online()
        {
            List<TribeMember> online = new List<TribeMember>();
            if (ZNet.instance != null && !ZNet.instance.IsServer() && State.online != null) online.AddRange(State.online);
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && player.GetPlayerID() != 0 && !online.Exists(m => m.id == player.GetPlayerID()))
                    online.Add(new TribeMember { id = player.GetPlayerID(), name = player.GetPlayerName() });
            if (ZNet.instance != null && ZDOMan.instance != null)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    // A peer whose character ZDO is not loaded yields ID 0 and is skipped.
                    long id = zdo == null ? 0 : zdo.GetLong("playerID", 0);
                    if (id != 0 && !online.Exists(m => m.id == id)) online.Add(new TribeMember { id = id, name = peer.m_playerName });
                }
            return online;
        }
        private void Awake() { Instance = this; }
        /// <summary>
        /// Clears static state only when the active instance is destroyed, so destroying a second
        /// copy leaves the live data alone.
        /// </summary>
        private void OnDestroy() { if (Instance == this) { Instance = null; State = new TribeStore(); Feedback = ""; } }
        private void Update()
        {
            // Without the network singletons or a world UID, for example in the main menu, drop
            // the data once and wait.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZDOMan.instance == null || ZNet.instance.GetWorldUID() == 0)
            { if (ready) Reset(); return; }
            long current = ZNet.instance.GetWorldUID();
            // After a failed load, stay idle with ready false, so Request never saves an empty
            // store over the file.
            if (loadFailed && world == current) return;
            if (routed != ZRoutedRpc.instance)
            {
                routed = ZRoutedRpc.instance;
                routed.Register<string, string, long>("VC_TribeRequest", Request);
                routed.Register<string, string>("VC_TribeState", Receive);
            }
            // On the first ready frame or a new world, wipe everything before loading so the
            // previous world's tribes never show.
            if (!ready || world != current)
            {
                State = new TribeStore(); Feedback = ""; requests.Clear(); world = current; ready = true; loadFailed = false;
                if (ZNet.instance.IsServer())
                {
                    // Example: world UID 123 gives ConfigPath/VillageCompanionTribes/123.json.
                    // Only the server sets path, and only the server writes.
                    path = Path.Combine(Paths.ConfigPath, "VillageCompanionTribes", world + ".json");
                    if (File.Exists(path))
                    {
                        // Any parse or validation error keeps an empty store, logs the message and
                        // blocks tribe actions for this world.
                        try { State = JsonUtility.FromJson<TribeStore>(File.ReadAllText(path)); Validate(State); }
                        catch (Exception e) { State = new TribeStore(); ready = false; loadFailed = true; Feedback = "Tribe save could not be loaded; sharing disabled."; Plugin.Instance.Log("Tribe load error: " + e.Message); return; }
                    }
                }
                // A zero deadline makes the next check below send a sync at once.
                nextSync = 0;
            }
            if (Player.m_localPlayer != null && Time.unscaledTime >= nextSync)
            {
                nextSync = Time.unscaledTime + 3f;
                // Only clients poll; the server answers "sync" with a snapshot through Reply.
                if (!ZNet.instance.IsServer()) routed.InvokeRoutedRPC(ServerID, "VC_TribeRequest", new object[] { "sync", "", 0L });
            }
        }
        private void Reset() { ready = false; loadFailed = false; State = new TribeStore(); Feedback = ""; }
        /// <summary>
        /// Rules: the list exists; each tribe is non-null with a unique non-empty ID, member and
        /// invite lists, and a leader who is a member; each member has a nonzero ID found in no
        /// other tribe. It throws on the first breach.
        /// </summary>
        internal static void Validate(TribeStore store)
        {
            if (store == null || store.tribes == null) throw new Exception("Invalid tribe save.");
            HashSet<long> seen = new HashSet<long>();
            HashSet<string> ids = new HashSet<string>();
            foreach (TribeRecord t in store.tribes)
            {
                if (t == null || string.IsNullOrEmpty(t.id) || !ids.Add(t.id) || t.members == null || t.invites == null || !t.members.Exists(m => m != null && m.id == t.leader)) throw new Exception("Invalid tribe record.");
                foreach (TribeMember m in t.members) if (m == null || m.id == 0 || !seen.Add(m.id)) throw new Exception("Duplicate or invalid tribe member.");
            }
        }
        /// <summary>
        /// Turns a sender's peer UID into a player identity. The host's own UID maps to the local
        /// player. For others, the player ID comes only from a character ZDO owned by that same
        /// peer; otherwise it returns null and Request drops the call.
        /// </summary>
        private TribeMember Actor(long sender)
        {
            if (sender == ZNet.GetUID() && Player.m_localPlayer != null)
                return new TribeMember { id = Player.m_localPlayer.GetPlayerID(), name = Player.m_localPlayer.GetPlayerName() };
            ZNetPeer peer = ZNet.instance.GetPeer(sender); ZDO zdo = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            long id = zdo == null ? 0 : zdo.GetLong("playerID", 0);
            return id == 0 || zdo.GetOwner() != sender ? null : new TribeMember { id = id, name = peer.m_playerName };
        }
        /// <summary>
        /// The host runs Request directly with its own UID; clients route the action to the server.
        /// Any result comes back later as Feedback.
        /// </summary>
        internal static void Send(string action, string argument = "", long target = 0)
        {
            if (Instance == null || !Instance.ready || Player.m_localPlayer == null) { Feedback = "Tribe service is not ready."; return; }
            if (ZNet.instance.IsServer()) Instance.Request(ZNet.GetUID(), action, argument, target);
            else Instance.routed.InvokeRoutedRPC(Instance.ServerID, "VC_TribeRequest", new object[] { action, argument, target });
        }
        private void Receive(long sender, string json, string feedback)
        {
            // Ignored on the server and from any sender but the server.
            if (ZNet.instance == null || ZNet.instance.IsServer() || sender != ServerID) return;
            try
            {
                TribeStore next = JsonUtility.FromJson<TribeStore>(json);
                Validate(next);
                // Compare before swapping, so Announce can see which invites are new.
                Announce(State, next);
                // Sync replies carry empty feedback and so keep the last message.
                State = next; if (!string.IsNullOrEmpty(feedback)) Feedback = feedback;
            }
            catch (Exception e) { Plugin.Instance.Log("Tribe state rejected: " + e.Message); }
        }
        /// <summary>
        /// Notifies once per new invite. Example: previous invites to A, next invites to A and B,
        /// so only B is announced.
        /// </summary>
        private static void Announce(TribeStore previous, TribeStore next)
        {
            if (Player.m_localPlayer == null) return;
            long me = Player.m_localPlayer.GetPlayerID();
            foreach (TribeRecord t in next.tribes)
                if (t.invites.Contains(me) && !previous.tribes.Exists(old => old.id == t.id && old.invites.Contains(me)))
                    VillagerInventory.Notice("Tribe invitation from " + t.name + ". Open . > Tribe to accept.");
        }
        private void Reply(long sender, string feedback)
        {
            // Refresh the online list before sending so clients see who can be invited.
            State.online = Online();
            if (sender == ZNet.GetUID()) { if (!string.IsNullOrEmpty(feedback)) Feedback = feedback; }
            else routed.InvokeRoutedRPC(sender, "VC_TribeState", new object[] { JsonUtility.ToJson(State), feedback });
        }
        /// <summary>
        /// Sync skips the throttle and the save. Other actions run on a deep copy so that any
        /// exception can restore the untouched backup.
        /// </summary>
        private void Request(long sender, string action, string argument, long target)
        {
            if (!ready || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            TribeMember actor = Actor(sender); if (actor == null) return;
            if (action == "sync") { Reply(sender, ""); return; }
            // Example: accepted at 10.0 s, dropped without a reply at 10.2 s, accepted at 10.31 s.
            // The time is stored even if Apply later throws.
            float last; if (requests.TryGetValue(sender, out last) && Time.unscaledTime - last < 0.3f) return;
            requests[sender] = Time.unscaledTime;
            // A JsonUtility round trip gives a deep copy. The backup serves both rollback and the
            // Announce comparison.
            TribeStore backup = State; State = JsonUtility.FromJson<TribeStore>(JsonUtility.ToJson(State));
            try
            {
                string feedback = Apply(actor, action, argument, target); Validate(State);
                // Writing to .tmp first means an interrupted write leaves the old file whole;
                // File.Replace keeps the previous save as .bak.
                Directory.CreateDirectory(Path.GetDirectoryName(path)); string tmp = path + ".tmp"; File.WriteAllText(tmp, JsonUtility.ToJson(State, true));
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
                // Announce here covers the host's own player, who receives no RPC.
                Reply(sender, feedback); Announce(backup, State);
                // Pushes the new state to every other peer with empty feedback, so they update
                // without waiting for their poll.
                foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.m_uid != sender) Reply(peer.m_uid, "");
            }
            catch (Exception e) { State = backup; Reply(sender, e.Message); }
        }
        /// <summary>
        /// Changes State for one action and returns a success message; rule breaches throw with a
        /// message meant for the player. Create, accept and decline work without a tribe; invite
        /// and leave need one.
        /// </summary>
        internal static string Apply(TribeMember actor, string action, string argument, long target)
        {
            TribeRecord current = Of(actor.id);
            if (action == "create")
            {
                if (current != null) throw new Exception("You already belong to a tribe.");
                string name = (argument ?? "").Trim();
                // Length counts UTF-16 characters: "Ab" passes, "A" fails.
                if (name.Length < 2 || name.Length > 32) throw new Exception("Use a tribe name of 2–32 characters.");
                foreach (char c in name) if (!char.IsLetterOrDigit(c) && c != ' ' && c != '-' && c != '_') throw new Exception("Use letters, numbers, spaces, - or _.");
                // Case-insensitive, so "Wolves" blocks "wolves".
                if (State.tribes.Exists(t => string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase))) throw new Exception("That tribe name is already taken.");
                if (State.tribes.Count >= 256) throw new Exception("World tribe limit reached.");
                // The "N" format gives 32 hex digits with no hyphens.
                current = new TribeRecord { id = Guid.NewGuid().ToString("N"), name = name, leader = actor.id }; current.members.Add(actor); State.tribes.Add(current); return "Tribe created.";
            }
            if (action == "accept" || action == "decline")
            {
                TribeRecord invite = State.tribes.Find(t => t.id == argument && t.invites.Contains(actor.id));
                if (invite == null) throw new Exception("Invitation is no longer available.");
                // Joining clears the actor's invites from every tribe, not just the one accepted.
                if (action == "accept") { if (current != null) throw new Exception("Leave your current tribe first."); invite.members.Add(actor); foreach (TribeRecord t in State.tribes) t.invites.Remove(actor.id); return "Joined " + invite.name + ". Villager access is now shared."; }
                invite.invites.Remove(actor.id); return "Invitation declined.";
            }
            if (current == null) throw new Exception("Create or join a tribe first.");
            if (action == "invite")
            {
                if (current.leader != actor.id) throw new Exception("Only the tribe leader can invite players.");
                if (target == 0 || target == actor.id || Of(target) != null || !Online().Exists(m => m.id == target)) throw new Exception("Choose an online player who is not in a tribe.");
                // Inviting the same player again succeeds without adding a duplicate.
                if (!current.invites.Contains(target)) current.invites.Add(target); return "Invitation sent; the player can accept in their Tribe tab.";
            }
            if (action == "leave")
            {
                // The last member to leave deletes the tribe and its invites. A leader who leaves
                // passes leadership to the first remaining member in list order.
                current.members.RemoveAll(m => m.id == actor.id);
                if (current.members.Count == 0) State.tribes.Remove(current);
                else if (current.leader == actor.id) current.leader = current.members[0].id;
                return "You left the tribe. Shared access has ended.";
            }
            throw new Exception("Unknown tribe action.");
        }
    }
    /// <summary>
    /// Cultivator piece, its single seed item and the seed count, keyed by grown pickable name.
    /// </summary>
    internal sealed class CropRecipe { internal GameObject Prefab; internal ItemDrop Seed; internal int Amount; }
    public static class FarmingRules
    {
        /// <summary>
        /// Exact, case-sensitive match on item prefab names.
        /// </summary>
        public static bool WildItem(string name)
        {
            switch (name)
            {
                case "Stone": case "Flint": case "Wood": case "Dandelion": case "Thistle":
                case "Mushroom": case "MushroomYellow": case "MushroomBlue":
                case "MushroomJotunPuffs": case "MushroomMagecap": case "Raspberry":
                case "Blueberries": case "Cloudberry":
                    return true;
                default: return false;
            }
        }
        /// <summary>
        /// Wild only when the item is listed and no planted, creator or farm-ground flag is set.
        /// </summary>
        public static bool WildAllowed(string item, bool planted, bool creator, bool farmGround)
        {
            return WildItem(item) && !planted && !creator && !farmGround;
        }
        /// <summary>
        /// Rejects pickables that respawn on their own or only hide when picked, leaving one-shot
        /// crops.
        /// </summary>
        public static bool Replantable(float respawnMinutes, bool hidesWhenPicked)
        {
            return respawnMinutes <= 0 && !hidesWhenPicked;
        }
    }
    internal static class Farming
    {
        private static readonly Dictionary<string, CropRecipe> crops = new Dictionary<string, CropRecipe>();
        private static ZNetScene scene;
        internal static ItemDrop.ItemData PrefabItem(ItemDrop prefab)
        { ItemDrop.ItemData item = prefab.m_itemData.Clone(); item.m_dropPrefab = prefab.gameObject; return item; }
        /// <summary>
        /// Rebuilds when ZNetScene changes or the cache is empty. With no Cultivator prefab it
        /// stays empty and is rebuilt on every call.
        /// </summary>
        private static void Catalog()
        {
            if (scene == ZNetScene.instance && crops.Count > 0) return;
            scene = ZNetScene.instance; crops.Clear();
            GameObject cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
            if (cultivator == null) return;
            foreach (GameObject prefab in cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces)
            {
                Plant plant = prefab.GetComponent<Plant>(); Piece piece = prefab.GetComponent<Piece>();
                // Skips pieces with a positive attach distance, and any piece that does not cost
                // exactly one resource item with a positive amount.
                if (plant == null || piece == null || plant.m_attachDistance > 0 || piece.m_resources == null || piece.m_resources.Length != 1 || piece.m_resources[0].m_resItem == null || piece.m_resources[0].m_amount <= 0) continue;
                // A later piece with the same grown name overwrites an earlier one.
                foreach (GameObject grown in plant.m_grownPrefabs) if (grown != null && grown.GetComponent<Pickable>() != null && FarmingRules.Replantable(grown.GetComponent<Pickable>().m_respawnTimeMinutes, grown.GetComponent<Pickable>().m_hideWhenPicked != null)) crops[grown.name] = new CropRecipe { Prefab = prefab, Seed = piece.m_resources[0].m_resItem, Amount = piece.m_resources[0].m_amount };
            }
        }
        internal static CropRecipe Recipe(Pickable pickable)
        { Catalog(); CropRecipe recipe; return pickable != null && crops.TryGetValue(pickable.name.Replace("(Clone)", "").Trim(), out recipe) ? recipe : null; }
        internal static bool CropYield(string item)
        {
            Catalog();
            // True if any catalogued crop's grown pickable drops an item prefab with this name.
            foreach (CropRecipe recipe in crops.Values) foreach (GameObject grown in recipe.Prefab.GetComponent<Plant>().m_grownPrefabs) { Pickable pickable = grown == null ? null : grown.GetComponent<Pickable>(); if (pickable != null && pickable.m_itemPrefab != null && pickable.m_itemPrefab.name == item) return true; }
            return false;
        }
        internal static bool Cultivated(Vector3 point)
        { Heightmap ground = Heightmap.FindHeightmap(point); return ground != null && ground.IsCultivated(point); }
        internal static bool Wild(Pickable pickable)
        {
            // Pickables under a Plant are never wild.
            if (pickable == null || pickable.m_itemPrefab == null || pickable.GetComponentInParent<Plant>() != null) return false;
            ZNetView view = pickable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            // Farm ground only counts for catalogued crops standing on cultivated soil. A creator
            // on either key makes a pickable non-wild.
            return FarmingRules.WildAllowed(pickable.m_itemPrefab.name, zdo.GetBool("vc_planted", false), zdo.GetLong("creator", 0) != 0 || zdo.GetLong("vc_farmCreator", 0) != 0, Recipe(pickable) != null && Cultivated(pickable.transform.position));
        }
        internal static bool Crop(Pickable pickable)
        {
            if (Recipe(pickable) == null) return false;
            ZNetView view = pickable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            // Prefers vc_farmCreator, written after growth by PreservePlantedCrop, and falls back
            // to creator, else 0.
            ZDO zdo = view.GetZDO(); long owner = zdo.GetLong("vc_farmCreator", zdo.GetLong("creator", 0));
            if (Player.m_localPlayer == null || !VillagerClaim.Allows(owner, Player.m_localPlayer.GetPlayerID())) return false;
            // A crop is marked planted, has an owner, or stands on cultivated ground.
            return zdo.GetBool("vc_planted", false) || owner != 0 || Cultivated(pickable.transform.position);
        }
        internal static bool Ready(Pickable pickable)
        {
            if (pickable == null || pickable.GetPicked() || !pickable.CanBePicked()) return false;
            // Also requires a valid network view and ward access at the pickable's own position.
            ZNetView view = pickable.GetComponent<ZNetView>(); return view != null && view.IsValid() && PrivateArea.CheckAccess(pickable.transform.position, 0f, false, true);
        }
        internal static bool Harvest(Pickable pickable)
        {
            if (!Ready(pickable) || Player.m_localPlayer == null) return false;
            // Only the ZDO owner may pick. The first call claims ownership and returns false, so a
            // later call can succeed.
            ZNetView view = pickable.GetComponent<ZNetView>(); if (!view.IsOwner()) { view.ClaimOwnership(); return false; }
            // Calls the non-public pick RPC directly through reflection, passing the local UID and
            // 0.
            AccessTools.Method(typeof(Pickable), "RPC_Pick").Invoke(pickable, new object[] { ZNet.GetUID(), 0 });
            return true;
        }
    }
    /// <summary>
    /// Grow replaces the sapling, so Prefix reads the sapling's creator before that happens.
    /// Postfix writes it onto the grown object as vc_farmCreator and sets vc_planted.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "Grow")]
    internal static class PreservePlantedCrop
    {
        private static void Prefix(Plant __instance, out long __state)
        { ZNetView view = __instance.GetComponent<ZNetView>(); __state = view == null || view.GetZDO() == null ? 0 : view.GetZDO().GetLong("creator", 0); }
        private static void Postfix(GameObject __result, long __state)
        {
            // Nothing is stored if growth produced no object or the sapling had no creator.
            if (__result == null || __state == 0) return;
            ZNetView view = __result.GetComponent<ZNetView>();
            // Only the ZDO owner writes these keys.
            if (view == null || !view.IsOwner() || view.GetZDO() == null) return;
            view.GetZDO().Set("vc_planted", true); view.GetZDO().Set("vc_farmCreator", __state);
        }
    }
}
