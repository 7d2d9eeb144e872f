/*
 * Adds a buildable Summon Anchor, cloned from the wooden portal with its teleport behaviour and
 * trigger colliders removed, and tracks anchors as settlements. Interacting opens the command
 * menu, and TrySummon spawns a villager on nearby ground, gated by a cooldown stored on the
 * anchor's ZDO. Settlement scans the world's ZDOs for anchors at most every 2 seconds and, on
 * clients, merges remote anchors. It finds the nearest anchor a player may use, binds villagers to
 * it and flags them when it is destroyed. Anchors and villagers share the vc_settlement token,
 * which falls back to the anchor's uid.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Splatform;
namespace VillageCompanion
{
    
    public sealed class SummonAnchor : MonoBehaviour, Interactable, Hoverable
    {
        ZNetView view;
        void Awake()
        {
            view = GetComponent<ZNetView>();
        }
        void Start()
        {
            // Only the owner writes these defaults.
            if (view == null || view.GetZDO() == null || !view.IsOwner()) return;
            var z = view.GetZDO();
            // Gives each anchor a settlement token equal to its uid, which Settlement and bound
            // villagers compare.
            if (z.GetString("vc_settlement", "") == "") z.Set("vc_settlement", z.m_uid.ToString());
            // Copies the creator once; if creator is unset the owner stays 0, and Find ignores
            // such anchors.
            if (z.GetLong("vc_anchorOwner", 0L) == 0L) z.Set("vc_anchorOwner", z.GetLong("creator", 0L));
            // Forces the next LocalAnchors call to rescan, so this anchor is found at once.
            Settlement.Refresh();
        }
        internal static void Register(Transform root)
        {
            var src = ZNetScene.instance.GetPrefab("portal_wood");
            if (src == null) throw new Exception("Wooden portal prefab missing.");
            var obj = UnityEngine.Object.Instantiate(src, root, false); obj.name = "VC_SummonAnchor";
            // DestroyImmediate removes the teleport components, inactive children included, before
            // the clone is registered.
            foreach (var behaviour in obj.GetComponentsInChildren<MonoBehaviour>(true)) if (behaviour.GetType().Name.StartsWith("TeleportWorld", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(behaviour);
            // Only trigger colliders are disabled; solid ones stay.
            foreach (var c in obj.GetComponentsInChildren<Collider>(true)) if (c.isTrigger) c.enabled = false;
            var piece = obj.GetComponent<Piece>(); piece.m_name = "Summon Anchor"; piece.m_description = "Build before claiming villagers. Press E to summon; default recharge is 60 seconds. Workers sleep here at night and rebuild it using real wood and stone."; piece.m_category = Piece.PieceCategory.Misc;
            piece.m_craftingStation = null; piece.m_enabled = true; piece.m_resources = new Piece.Requirement[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 5, m_recover = true }, new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), m_amount = 2, m_recover = true } };
            // A persistent ZNetView keeps the anchor's ZDO saved with the world.
            obj.GetComponent<ZNetView>().m_persistent = true; obj.AddComponent<SummonAnchor>(); obj.SetActive(true);
            ZNetScene.instance.m_prefabs.Add(obj);
            // Also writes the private name-hash lookup so ZNetScene can resolve saved anchors by
            // name; assigning through the indexer replaces an entry instead of throwing on a
            // repeat call.
            var dict = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance) as System.Collections.Generic.Dictionary<int, GameObject>; dict[StringExtensionMethods.GetStableHashCode(obj.name)] = obj;
            // Removing nulls and earlier copies before Add keeps one hammer entry if Register runs
            // again.
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces; table.m_pieces.RemoveAll(p => p == null || p.name == "VC_SummonAnchor"); table.m_pieces.Add(obj);
            Plugin.Instance.Log("Registered Summon Anchor: 5 Wood + 2 Stone, no crafting station, portal functions removed.");
        }
        internal double Remaining()
        {
            if (view == null || view.GetZDO() == null || ZNet.instance == null) return 0d;
            // A missing vc_lastSummonMs reads as -1, meaning never summoned and ready.
            long last = view.GetZDO().GetLong("vc_lastSummonMs", -1); if (last < 0) return 0d;
            return CooldownRemaining(ZNet.instance.GetTimeSeconds(), last, Plugin.Instance.SummonCooldown.Value);
        }
        public static double CooldownRemaining(double nowSeconds, long lastMilliseconds, float cooldown)
        {
            // Cooldown is at least 1 second, and negative elapsed time counts as 0. Example: now
            // 130 s, last 100000 ms, cooldown 60: elapsed 30, so 30 remains; with now 90, elapsed
            // is 0 and all 60 remain.
            if (lastMilliseconds < 0) return 0d; return Math.Max(0d,Math.Max(1f,cooldown)-Math.Max(0d,nowSeconds-lastMilliseconds/1000d));
        }
        internal bool TrySummon(out string result)
        {
            result = "Anchor unavailable.";
            if (view == null || view.GetZDO() == null || ZNet.instance == null || Player.m_localPlayer == null) return false;
            // The ZDO write below needs ownership, and the player must stand within 4 units.
            if (!view.IsOwner()) { result = "Use an anchor owned by this client."; return false; } if (Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) > 4f) { result = "Move closer to the anchor."; return false; }
            // Rounding up shows 0.2 seconds left as 1.
            double left = Remaining(); if (left > 0d) { result = "Anchor recharging: " + Math.Ceiling(left) + " seconds."; Plugin.Instance.Log("Anchor summon blocked: cooldown=" + left); return false; }
            Vector3 spot; if (!RuinSpawning.TryGroundNear(transform.position, 2.5f, 5f, out spot)) { result = "Clear some dry ground around the anchor first."; return false; }
            try {
                var v = Plugin.Instance.SpawnAt(spot, "summon anchor");
                // The timestamp is written only after SpawnAt returns, so a throwing spawn leaves
                // the cooldown unchanged; it is stored in milliseconds to match CooldownRemaining.
                view.GetZDO().Set("vc_lastSummonMs", (long)(ZNet.instance.GetTimeSeconds() * 1000d)); result = v.Human.m_name + " has arrived."; Plugin.Instance.Log("Anchor summon succeeded: name=" + v.Human.m_name + " cooldown=" + Plugin.Instance.SummonCooldown.Value);
                return true;
            } catch (Exception e) { Plugin.Instance.Log("Anchor summon failed: " + e); result = "Summon failed. Check the game log."; return false; }
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses, other users and a blocking CommandMenu are ignored.
            if (hold || user != Player.m_localPlayer || CommandMenu.BlockGameplay) return false;
            CommandMenu.Instance.OpenAnchor(this); return true;
        }
        /// <summary>
        /// Items cannot be used on the anchor.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetHoverName() { return "Summon Anchor"; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText()
        {
            double left = Remaining();
            // Rounds up the same way as TrySummon's message.
            return "Summon Anchor\n<color=yellow><b>[E]</b></color> Summon villagers\n" + (left > 0 ? "Recharging: " + Math.Ceiling(left) + "s" : "Ready");
        }
    }
    internal static class Settlement
    {
        internal const string Token = "vc_settlement";
        /// <summary>
        /// Reflection reaches the private ZDO dictionary that World reads.
        /// </summary>
        static readonly System.Reflection.FieldInfo Objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        static float nextScan;
        static List<ZDO> anchors = new List<ZDO>();
        internal static IEnumerable<ZDO> World()
        {
            var dict = ZDOMan.instance == null ? null : Objects.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            // Returns a copied snapshot, or an empty list when there is no ZDOMan or the field is
            // not the expected dictionary.
            return dict == null ? new List<ZDO>() : new List<ZDO>(dict.Values);
        }
        internal static void Refresh() { nextScan = 0; }
        internal static List<ZDO> LocalAnchors()
        {
            // For 2 seconds the same cached list instance is returned; Anchors copies it before
            // adding to it.
            if (Time.time < nextScan) return anchors;
            nextScan = Time.time + 2f; anchors = new List<ZDO>();
            // Matches the registered prefab's name hash and skips anchors flagged as destroyed.
            foreach (var z in World()) if (z.GetPrefab() == "VC_SummonAnchor".GetStableHashCode() && !z.GetBool("vc_anchorDestroyed", false)) anchors.Add(z);
            return anchors;
        }
        internal static List<ZDO> Anchors()
        {
            var list = new List<ZDO>(LocalAnchors());
            // Only on clients: adds remote anchors whose token matches no local anchor's token,
            // with local anchors falling back to their uid.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) foreach (var r in SettlementNetwork.Remote) if (!list.Exists(z => z.GetString(Token, z.m_uid.ToString()) == r.GetString(Token, ""))) list.Add(r);
            return list;
        }
        internal static long Owner(ZDO anchor)
        {
            // Falls back to the creator, then to 0.
            return anchor.GetLong("vc_anchorOwner", anchor.GetLong("creator", 0L));
        }
        /// <summary>
        /// With a token, returns the first allowed anchor carrying it, else null; without one,
        /// returns the nearest allowed anchor by squared distance.
        /// </summary>
        internal static ZDO Find(long owner, Vector3 position, string token = "")
        {
            ZDO best = null; float score = float.MaxValue;
            foreach (var anchor in Anchors())
            {
                long anchorOwner = Owner(anchor);
                if (anchorOwner == 0L || !VillagerClaim.Allows(anchorOwner, owner)) continue;
                if (token != "" && anchor.GetString(Token, "") == token) return anchor;
                var d = (anchor.GetPosition() - position).sqrMagnitude;
                if (d < score) { score = d; best = anchor; }
            }
            return token == "" ? best : null;
        }
        internal static bool Bind(Villager v, Player player)
        {
            var anchor = Find(player.GetPlayerID(), v.transform.position, ""); if (anchor == null) return false;
            string token = anchor.GetString(Token, ""); if (token == "") token = anchor.m_uid.ToString();
            // The villager's ZDO records the token and the anchor's position and rotation, and
            // clears any missing flag.
            var z = v.View.GetZDO(); z.Set(Token, token); z.Set("vc_anchorPoint", anchor.GetPosition()); z.Set("vc_anchorRotation", anchor.GetRotation()); z.Set("vc_anchorMissing", false);
            return true;
        }
        internal static bool Night { get { return EnvMan.instance != null && EnvMan.IsNight(); } }
        /// <summary>
        /// A null ZDO counts as not paused.
        /// </summary>
        internal static bool Paused(ZDO data) { return data != null && data.GetBool("vc_workerPaused", false); }
        internal static void Destroyed(ZDO anchor)
        {
            if (anchor == null) return; anchor.Set("vc_anchorDestroyed", true);
            string token = anchor.GetString(Token, ""); if (token == "") token = anchor.m_uid.ToString();
            // Every ZDO with this token is flagged missing and given the anchor's last position
            // and rotation.
            foreach (var z in World()) if (z.GetString(Token, "") == token) { z.Set("vc_anchorMissing", true); z.Set("vc_anchorPoint", anchor.GetPosition()); z.Set("vc_anchorRotation", anchor.GetRotation()); }
            Refresh();
            Plugin.Instance.Log("SETTLEMENT anchor destroyed; workers will rebuild with 5 Wood + 2 Stone");
        }
    }
}
