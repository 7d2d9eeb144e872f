/*
 * Records and grants player claims on a villager, keeping the claimant's id and name in the
 * villager's ZDO so every peer reads the same values. TryClaim runs on the asking client. It
 * rejects dead or distant players and anyone Allows refuses, and a first claim needs a settlement
 * found near the villager. The owning client assigns the claim directly; other clients send
 * VC_Claim, and the owner checks the request again. The RPC is registered from both Awake and
 * Start because the ZDO may not exist yet at Awake, and registered stops a second registration.
 */
using UnityEngine;

namespace VillageCompanion
{
    public sealed class VillagerClaim : MonoBehaviour
    {
        private Villager villager;
        private bool registered;

        /// <summary>
        /// Zero means unclaimed, and is also returned while the villager has no ZDO.
        /// </summary>
        internal long Claimant { get {
            return villager.View.GetZDO() == null ? 0L :
                villager.View.GetZDO().GetLong("vc_claimant", 0L);
        } }
        internal string ClaimantName { get {
            return villager.View.GetZDO() == null ? "" :
                villager.View.GetZDO().GetString("vc_claimantName", "");
        } }
        // An unclaimed villager admits any player; a claimed one admits its
        // claimant and players sharing the claimant's tribe.
        public static bool Allows(long claimant, long player) {
            // Player id 0 is never admitted. For example, claimant 0 with player 5 gives true, and
            // claimant 7 with player 5 depends on whether they share a tribe.
            return player != 0L && (claimant == 0L || claimant == player ||
                Tribes.Share(claimant, player));
        }

        private void Awake()
        {
            villager = GetComponent<Villager>();
            Register();
        }

        private void Start() { Register(); }

        private void Register()
        {
            if (!registered && villager.View.GetZDO() != null)
            {
                villager.View.Register<long>("VC_Claim", RequestClaim);
                registered = true;
            }
        }

        private void Assign(Player player)
        {
            // If the settlement binding fails, nothing is written and the villager stays
            // unclaimed.
            if (!Settlement.Bind(villager, player)) return;
            villager.View.GetZDO().Set("vc_claimant", player.GetPlayerID());
            villager.View.GetZDO().Set("vc_claimantName", player.GetPlayerName());
            villager.Human.SetTamed(true);
            Plugin.Instance.Log("Villager claimed: " + villager.Human.m_name +
                " player=" + player.GetPlayerName() + " playerID=" + player.GetPlayerID());
            villager.SaveNow();
        }

        private void RequestClaim(long sender, long playerID)
        {
            // Only the owner acts, and only while unclaimed, so the first accepted request wins.
            if (!villager.View.IsOwner() || Claimant != 0L) return;
            foreach (Player player in Player.GetAllPlayers())
            {
                ZNetView view = player.GetComponent<ZNetView>();
                // The requested id must belong to a living player within 30 units whose ZDO is
                // owned by the RPC sender, so a client cannot claim under another player's id.
                if (player.GetPlayerID() != playerID || view == null || view.GetZDO() == null ||
                    view.GetZDO().GetOwner() != sender || player.IsDead() ||
                    Vector3.Distance(player.transform.position, transform.position) > 30f) continue;
                Assign(player);
                return;
            }
        }

        internal bool TryClaim(Player player)
        {
            if (player == null || player.IsDead() || villager.View.GetZDO() == null ||
                Vector3.Distance(player.transform.position, transform.position) > 30f) return false;
            long playerID = player.GetPlayerID();
            if (!Allows(Claimant, playerID))
            {
                VillagerInventory.Notice("This villager belongs to " + ClaimantName + ".");
                return false;
            }
            if (Claimant == 0L)
            {
                if (Settlement.Find(playerID, transform.position, "") == null)
                {
                    VillagerInventory.Notice("Build a summon anchor before claiming villagers.");
                    return false;
                }
                if (!villager.View.IsOwner())
                {
                    villager.View.InvokeRPC("VC_Claim", playerID);
                    // Returns false because the claim completes later on the owner; a later call
                    // can then succeed.
                    return false;
                }
                Assign(player);
                // Claimant is still zero here only if Assign returned early because Bind failed.
                if (Claimant == 0L) return false;
            }
            // A claimed villager's allowed player takes network ownership. The result reports
            // whether this client holds it now.
            if (!villager.View.IsOwner()) villager.View.ClaimOwnership();
            return villager.View.IsOwner();
        }

        internal bool LocalControl { get {
            // Unclaimed villagers give false here, even though Allows would admit anyone.
            return Player.m_localPlayer != null && Claimant != 0L &&
                Allows(Claimant, Player.m_localPlayer.GetPlayerID());
        } }
    }
}
