/*
 * Runs one companion NPC whose behaviour is chosen by the mode string. SetMode switches jobs: it
 * clears the patrol route, resets the AI's follow and patrol targets, turns colliders and gravity
 * off or back on around "carry", and writes vc_mode and vc_home to the networked ZDO. SetDefense
 * relies on that clearing before it installs its points. Update refreshes collision ignores, the
 * name and a map pin on every client; waypoints, following, carrying, pickup and logging run only
 * on the owner. CaptureJob and RestoreJob copy job state to and from a VillagerSave, and
 * RestoreJob falls back to guard when a job's prerequisites are gone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VillageCompanion {
  // Active shared NPC: movement, farming, animal, mining and hauling roles.
  public sealed class Villager : MonoBehaviour {
    private string mode = "guard";
    private readonly Dictionary<Collider, bool> colliderStates = new Dictionary<Collider, bool>();
    internal Humanoid Human;
    internal ZNetView View;
    private MonsterAI ai;
    private readonly List<Vector3> patrolRoute = new List<Vector3>();
    private int patrolIndex;
    private int patrolDirection = 1;
    /// <summary>
    /// With a route this is the current waypoint, so a one-point route yields that point; without a
    /// route it is home.
    /// </summary>
    internal Vector3 DefenseOrigin => patrolRoute.Count > 0 ? patrolRoute[patrolIndex] : home;

    /// <summary>
    /// These flags read the local mode field, not the networked vc_mode value that
    /// IgnorePlayerCollisions consults.
    /// </summary>
    internal bool Defending => mode == "guard";
    internal bool Hauling => mode == "haul";
    internal bool AnimalKeeping => mode == "animal";
    internal bool Farming => mode == "farm";
    internal bool Mining => mode == "mine";
    /// <summary>
    /// Player ID from GetPlayerID; UpdateFollower matches it against living players rather than
    /// holding a player reference.
    /// </summary>
    private long followPlayer;
    private float nextFollowCheck;
    private float nextPlayerCollisionCheck;
    internal bool collect;
    /// <summary>
    /// Both are Time.time deadlines starting at zero, so the first Update logs at once and may pick
    /// up at once.
    /// </summary>
    private float logTime, pickupTime;
    private Minimap.PinData pin;
    /// <summary>
    /// Remembers which Minimap instance the pin was added to, so Update adds a fresh pin when that
    /// instance changes and OnDestroy removes it from the right map.
    /// </summary>
    private Minimap pinMap;
    private Vector3 home;
    /// <summary>
    /// The body's useGravity value from before carry, restored when carry ends.
    /// </summary>
    private bool previousGravity;
    /// <summary>
    /// These BaseAI methods are looked up once by name and exact parameter types, with non-public
    /// members included.
    /// </summary>
    private static readonly MethodInfo AssignPatrolPoint =
        typeof(BaseAI).GetMethod(
            "SetPatrolPoint", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(Vector3) }, null);
    private static readonly MethodInfo MoveToPoint =
        typeof(BaseAI).GetMethod(
            "MoveTo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }, null);
    private static readonly MethodInfo WanderPoint =
        typeof(BaseAI).GetMethod(
            "RandomMovementArroundPoint", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }, null);

    private void SetPatrolDestination(Vector3 point) {
      AssignPatrolPoint.Invoke(ai, new object[] { point });
    }

    /// <summary>
    /// With a route, it stops when within 0.8 horizontally and under 2 vertically of the current
    /// waypoint, and otherwise moves toward it. Without a route, it wanders around home within
    /// GuardRadius, floored at 1. Example: an offset of (0.5, 1.5, 0.5) gives a horizontal square
    /// of 0.5, which is no more than 0.64, and a height of 1.5, so the villager stops.
    /// </summary>
    internal void Patrol(float dt) {
      if (patrolRoute.Count > 0) {
        Vector3 offset = patrolRoute[patrolIndex] - transform.position;
        float height = Mathf.Abs(offset.y);
        // The height is measured before y is zeroed, so arrival is a horizontal test plus a
        // separate height limit.
        offset.y = 0f;
        if (offset.sqrMagnitude <= 0.8f * 0.8f && height < 2f)
          Human.SetMoveDir(Vector3.zero);
        else
          MoveToPoint.Invoke(ai, new object[] { dt, patrolRoute[patrolIndex], 0.8f, false });
      } else {
        WanderPoint.Invoke(ai, new object[] {
            dt, home, Mathf.Max(1f, Plugin.Instance.GuardRadius.Value), false });
      }
    }

    /// <summary>
    /// Mode is read from the ZDO when one exists, so every client applies the owner's mode. A
    /// villager ignores all player colliders unless it follows, and two villagers collide only when
    /// both follow. Colliders on inactive children are included, while triggers and disabled
    /// colliders are skipped. IgnoreCollision is called only when the stored state differs, so the
    /// repeat every 0.5 seconds is cheap.
    /// </summary>
    internal void IgnorePlayerCollisions() {
      Collider[] villagerColliders = GetComponentsInChildren<Collider>(true);
      ZDO ownZdo = View == null ? null : View.GetZDO();
      string ownMode =
          ownZdo == null ? mode : ownZdo.GetString("vc_mode", mode);
      bool ownFollows = ownMode == "follow";
      foreach (Player player in Player.GetAllPlayers()) {
        foreach (Collider playerCollider in player.GetComponentsInChildren<Collider>(true)) {
          foreach (Collider villagerCollider in villagerColliders) {
            if (villagerCollider == null || playerCollider == null) continue;
            if (villagerCollider.isTrigger || playerCollider.isTrigger ||
                !villagerCollider.enabled || !playerCollider.enabled) continue;
            bool ignore = !ownFollows;
            if (Physics.GetIgnoreCollision(villagerCollider, playerCollider) != ignore)
              Physics.IgnoreCollision(villagerCollider, playerCollider, ignore);
          }
        }
      }

      foreach (Villager other in Plugin.Instance.villagers) {
        if (other == null || other == this) continue;
        ZDO otherZdo = other.View == null ? null : other.View.GetZDO();
        string otherMode =
            otherZdo == null ? other.mode : otherZdo.GetString("vc_mode", other.mode);
        bool otherFollows = otherMode == "follow";
        // Example: this villager follows and the other guards, so ignore is true; only when both
        // follow is it false.
        bool ignore = !ownFollows || !otherFollows;
        foreach (Collider otherCollider in other.GetComponentsInChildren<Collider>(true)) {
          foreach (Collider villagerCollider in villagerColliders) {
            if (villagerCollider == null || otherCollider == null) continue;
            if (villagerCollider.isTrigger || otherCollider.isTrigger ||
                !villagerCollider.enabled || !otherCollider.enabled) continue;
            if (Physics.GetIgnoreCollision(villagerCollider, otherCollider) != ignore)
              Physics.IgnoreCollision(villagerCollider, otherCollider, ignore);
          }
        }
      }
    }

    /// <summary>
    /// Throws on a null or empty list. SetMode("guard") must run first because it clears
    /// patrolRoute; the points are added afterwards. The random move range is then zeroed so the AI
    /// keeps to the route, and home becomes the first point.
    /// </summary>
    internal void SetDefense(List<Vector3> points) {
      if (points == null || points.Count == 0)
        throw new ArgumentException("Choose a guard point or patrol route.");
      GetComponent<VillagerBowDefense>().ResetRecovery();
      SetMode("guard");
      patrolRoute.AddRange(points);
      patrolIndex = 0;
      patrolDirection = 1;
      home = points[0];
      ai.m_randomMoveRange = 0f;
      SetPatrolDestination(home);
      SaveNow();
      Plugin.Instance.Log("Defense assigned: points=" + patrolRoute.Count +
          " start=" + home.ToString("F1") +
          " end=" + points[points.Count - 1].ToString("F1") + " " + State());
    }

    /// <summary>
    /// The spawn position is the initial home, and registration in the plugin's list is undone in
    /// OnDestroy.
    /// </summary>
    private void Awake() {
      Human = GetComponent<Humanoid>();
      View = GetComponent<ZNetView>();
      ai = GetComponent<MonsterAI>();
      home = transform.position;
      Plugin.Instance.villagers.Add(this);
    }

    /// <summary>
    /// A name stored in the ZDO wins. Otherwise the owner assigns one, picking from the pool only
    /// while the default "Villager" name remains.
    /// </summary>
    private void Start() {
      if (View.GetZDO() != null) {
        string saved = View.GetZDO().GetString("vc_name", "");
        if (!string.IsNullOrEmpty(saved)) Human.m_name = saved;
        else if (View.IsOwner()) SetName(
          Human.m_name == "Villager" ? VillagerNames.Choose() : Human.m_name);
      }

      if (View.IsOwner()) {
        Human.SetTamed(true);
        // The vc_initialized flag makes the health setup happen once per ZDO, so reloading does
        // not refill health.
        if (!View.GetZDO().GetBool("vc_initialized", false)) {
          Human.SetMaxHealth(Mathf.Max(1f, Plugin.Instance.Health.Value));
          Human.SetHealth(Human.GetMaxHealth());
          View.GetZDO().Set("vc_initialized", true);
        }
        ai.m_randomMoveRange = Mathf.Max(1f, Plugin.Instance.GuardRadius.Value);
        if (mode == "guard") ai.SetPatrolPoint();
        Plugin.Instance.Log("Villager spawned: " + State());
      }
    }

    /// <summary>
    /// The name reaches the ZDO only on the owner. On other clients, Update's per-frame name sync
    /// replaces it whenever the ZDO holds a name.
    /// </summary>
    internal void SetName(string name) {
      Human.m_name = name;
      if (View.GetZDO() != null && View.IsOwner()) View.GetZDO().Set("vc_name", name);
      Plugin.Instance.Log("Villager name assigned: " + name + " id=" + Human.GetZDOID());
      SaveNow();
    }

    /// <summary>
    /// Any mode other than gather drops the hut link, and leaving mine releases the mine. Follow
    /// records the local player as target. Other modes make the current position home. The new mode
    /// and home are then written to the ZDO and saved.
    /// </summary>
    internal void SetMode(string value) {
      if (value != "gather" && View != null && View.GetZDO() != null) {
        View.GetZDO().Set("vc_gatherHut", ZDOID.None);
        View.GetZDO().Set("vc_gatherHutToken", "");
      }
      VillagerMiner miner = GetComponent<VillagerMiner>();
      if (Mining && value != "mine" && miner != null && miner.MineID != ZDOID.None)
        miner.Leave(false);
      patrolRoute.Clear();
      ai.m_randomMoveRange = Mathf.Max(1f, Plugin.Instance.GuardRadius.Value);
      // This is read before mode is overwritten, so a repeated SetMode("carry") does not snapshot
      // colliders that are already disabled and lose their original states.
      bool wasCarry = mode == "carry";
      mode = value;
      if (mode == "follow" && Player.m_localPlayer != null)
        followPlayer = Player.m_localPlayer.GetPlayerID();
      ai.enabled = mode != "carry";
      if (mode == "carry") Human.SetMoveDir(Vector3.zero);
      Rigidbody body = GetComponent<Rigidbody>();
      if (mode == "carry" && !wasCarry) {
        colliderStates.Clear();
        // Only active, non-trigger colliders are captured; their enabled states are restored when
        // carry ends.
        foreach (Collider collider in GetComponentsInChildren<Collider>()) {
          if (collider.isTrigger) continue;
          colliderStates[collider] = collider.enabled;
          collider.enabled = false;
        }
        if (body != null) {
          previousGravity = body.useGravity;
          body.useGravity = false;
        }
      }
      if (wasCarry && mode != "carry") {
        foreach (KeyValuePair<Collider, bool> pair in colliderStates)
          if (pair.Key != null) pair.Key.enabled = pair.Value;
        if (body != null) body.useGravity = previousGravity;
      }
      // The villager is dropped 2 units ahead of the local player and 1 unit up: a player at
      // (10,0,5) facing +z gives (10,1,7).
      if (wasCarry && mode != "carry")
        MoveBody(Player.m_localPlayer.transform.position +
            Player.m_localPlayer.transform.forward * 2f + Vector3.up);
      if (mode == "follow") {
        ai.ResetPatrolPoint();
        ai.SetFollowTarget(Player.m_localPlayer.gameObject);
      } else {
        ai.SetFollowTarget(null);
        home = transform.position;
        ai.SetPatrolPoint();
      }
      if (View.GetZDO() != null) {
        View.GetZDO().Set("vc_mode", mode);
        View.GetZDO().Set("vc_home", home);
      }
      Plugin.Instance.Log("Mode changed: " + State());
      SaveNow();
    }

    internal bool TryClaim(Player player) {
      VillagerClaim claim = GetComponent<VillagerClaim>();
      return claim != null && claim.TryClaim(player);
    }

    /// <summary>
    /// True only when a claim component grants local control and there is either no persistence
    /// component or one that is Ready.
    /// </summary>
    internal bool CanControl {
      get {
        VillagerClaim claim = GetComponent<VillagerClaim>();
        VillagerPersistence persistence = GetComponent<VillagerPersistence>();
        return claim != null && claim.LocalControl &&
            (persistence == null || persistence.Ready);
      }
    }
    internal void SaveNow() {
      VillagerPersistence persistence = GetComponent<VillagerPersistence>();
      if (persistence != null) persistence.Save();
    }
    internal void CaptureJob(VillagerSave save) {
      save.Name = Human.m_name; save.Mode = mode; save.Home = home;
      save.Collect = collect; save.FollowPlayer = followPlayer;
      save.Route.AddRange(patrolRoute); save.Waypoint = patrolIndex; save.Direction = patrolDirection;
    }
    /// <summary>
    /// Mode is assigned directly rather than through SetMode, so its collider, gravity and hut
    /// cleanup do not run. Gather needs a non-empty hut token, mine a vc_mineID, and haul, farm and
    /// animal a non-empty save.Area; anything else becomes guard. Carry is never resumed. The
    /// waypoint is clamped, so 7 on a 3-point route becomes 2.
    /// </summary>
    internal void RestoreJob(VillagerSave save) {
      Human.m_name = save.Name; home = save.Home; collect = save.Collect;
      followPlayer = save.FollowPlayer;
      bool gatherAvailable =
          save.Mode == "gather" && View.GetZDO().GetString("vc_gatherHutToken", "") != "";
      bool mineAvailable = save.Mode == "mine" &&
          View.GetZDO().GetZDOID("vc_mineID") != ZDOID.None;
      mode = (gatherAvailable || save.Mode == "follow" || save.Mode == "haul" ||
          save.Mode == "farm" || save.Mode == "animal" || mineAvailable || save.Mode == "carry")
          ? save.Mode : "guard";
      patrolRoute.Clear(); patrolRoute.AddRange(save.Route);
      patrolIndex = patrolRoute.Count == 0 ? 0 :
          Mathf.Clamp(save.Waypoint, 0, patrolRoute.Count - 1);
      patrolDirection = save.Direction < 0 ? -1 : 1;
      if (mode == "carry") {
        mode = "guard";
        Vector3 groundedPosition = transform.position;
        float ground;
        // The villager is dropped to 0.2 above the ground at its current position when a ground
        // height is found; that spot becomes home.
        if (ZoneSystem.instance != null &&
            ZoneSystem.instance.GetGroundHeight(groundedPosition, out ground))
          groundedPosition.y = ground + 0.2f;
        MoveBody(groundedPosition);
        home = groundedPosition;
      }
      if ((mode == "haul" || mode == "farm" || mode == "animal") && save.Area.Count == 0)
        mode = "guard";
      ai.enabled = true; ai.SetFollowTarget(null);
      ai.m_randomMoveRange = patrolRoute.Count > 0 ? 0f :
          Mathf.Max(1f, Plugin.Instance.GuardRadius.Value);
      if (mode == "follow") UpdateFollower();
      else SetPatrolDestination(patrolRoute.Count > 0 ? patrolRoute[patrolIndex] : home);
      // Only the owner writes the restored mode and home to the ZDO.
      if (View.IsOwner()) {
        View.GetZDO().Set("vc_mode", mode);
        View.GetZDO().Set("vc_home", home);
      }
    }

    /// <summary>
    /// If the recorded player is absent or dead, the follow target is cleared and the villager
    /// heads back toward home. Update calls this once a second in follow mode.
    /// </summary>
    private void UpdateFollower() {
      Player target = null;
      foreach (Player player in Player.GetAllPlayers())
        if (player.GetPlayerID() == followPlayer && !player.IsDead()) { target = player; break; }
      ai.SetFollowTarget(target == null ? null : target.gameObject);
      if (target != null) ai.ResetPatrolPoint(); else SetPatrolDestination(home);
    }

    internal string State() {
      Character target = ai.GetTargetCreature();
      VillagerHauler hauler = GetComponent<VillagerHauler>();
      return "name=" + Human.m_name + " mode=" + mode +
             " routePoints=" + patrolRoute.Count +
             " waypoint=" + patrolIndex +
             " position=" + transform.position.ToString("F1") +
             " health=" + Human.GetHealth().ToString("F0") +
             " collect=" + collect +
             " items=" + Human.GetInventory().GetAllItems().Count +
             " target=" + (target == null ? "none" : target.m_name) +
             " owner=" + View.IsOwner() + " marker=" + (pin != null) +
             ((Hauling || Farming || AnimalKeeping) && hauler != null
                 ? " job=" + hauler.Status + " cargo=" + hauler.CargoCount()
                 : "");
    }

    /// <summary>
    /// Setting the Rigidbody position and zeroing both velocities keeps old momentum from carrying
    /// the villager off after the move.
    /// </summary>
    private void MoveBody(Vector3 position) {
      Rigidbody body = GetComponent<Rigidbody>();
      if (body != null) {
        body.position = position;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
      }
      transform.position = position;
    }

    /// <summary>
    /// The collision, name and map pin steps run on every client. Everything after the owner check
    /// is skipped on non-owners and while VillagerRoutine reports a pause.
    /// </summary>
    private void Update() {
      if (Human == null || Human.IsDead()) return;
      if (Time.time >= nextPlayerCollisionCheck) {
        nextPlayerCollisionCheck = Time.time + 0.5f;
        IgnorePlayerCollisions();
      }
      if (View.GetZDO() != null) {
        string saved = View.GetZDO().GetString("vc_name", "");
        if (!string.IsNullOrEmpty(saved)) Human.m_name = saved;
      }
      if (Minimap.instance != null) {
        if (pinMap != Minimap.instance) {
          pinMap = Minimap.instance;
          pin = pinMap.AddPin(transform.position, Minimap.PinType.Icon3,
              Human.m_name, false, false, 0L, default(Splatform.PlatformUserID));
          Plugin.Instance.Log("NPC map marker created: " + Human.m_name);
        }
        if (pin != null) { pin.m_pos = transform.position; pin.m_name = Human.m_name; }
      }

      if (!View.IsOwner()) return;
      if (VillagerRoutine.Paused(this)) return;
      if (mode == "follow" && Time.time >= nextFollowCheck) {
        nextFollowCheck = Time.time + 1f;
        UpdateFollower();
      }
      // Patrols go back and forth, ping-pong style. On a 3-point route the indices run 0,1,2,1,0,1
      // and so on. Routes with one point are held by Patrol instead. Waypoints do not advance
      // while a target is engaged.
      if (mode == "guard" && patrolRoute.Count > 1 && ai.GetTargetCreature() == null) {
        Vector3 offset = transform.position - patrolRoute[patrolIndex];
        offset.y = 0f;
        // The 0.9 advance radius is wider than Patrol's 0.8 stopping distance, so a villager that
        // stops at 0.8 still counts as arrived.
        if (offset.sqrMagnitude < 0.9f * 0.9f) {
          if (patrolIndex == patrolRoute.Count - 1) patrolDirection = -1;
          else if (patrolIndex == 0) patrolDirection = 1;
          patrolIndex += patrolDirection;
          SetPatrolDestination(patrolRoute[patrolIndex]);
          SaveNow();
          Plugin.Instance.Log("Patrol waypoint=" + patrolIndex + " " + State());
        }
      }
      // Each frame the body is held 2 units above the local player, with colliders and gravity
      // already off from SetMode.
      if (mode == "carry" && Player.m_localPlayer != null) {
        MoveBody(Player.m_localPlayer.transform.position + Vector3.up * 2f);
      }
      // Pickup runs once a second within 2.5 units. The set keeps an item with several colliders
      // from being tried twice, and only items whose ZNetView this client owns are taken.
      if (collect && mode != "carry" && mode != "haul" && mode != "farm" &&
          mode != "mine" && Time.time >= pickupTime) {
        pickupTime = Time.time + 1f;
        HashSet<ItemDrop> pickedUp = new HashSet<ItemDrop>();
        foreach (Collider nearby in Physics.OverlapSphere(transform.position, 2.5f)) {
          ItemDrop item = nearby.GetComponentInParent<ItemDrop>();
          if (item == null || !pickedUp.Add(item)) continue;
          if (!item.CanPickup(false)) continue;
          ZNetView itemView = item.GetComponent<ZNetView>();
          if (itemView == null || !itemView.IsOwner()) continue;
          string itemName = item.m_itemData.m_shared.m_name;
          if (Human.Pickup(item.gameObject, false, false))
            Plugin.Instance.Log("Picked up " + itemName + " " + State());
        }
      }
      if (Time.time >= logTime) {
        // The log interval is floored at 1 second.
        logTime = Time.time + Mathf.Max(1f, Plugin.Instance.LogInterval.Value);
        Plugin.Instance.Log(State());
      }
    }

    private void OnDestroy() {
      if (Plugin.Instance != null) {
        Plugin.Instance.villagers.Remove(this);
        Plugin.Instance.Log("Villager unloaded/destroyed: " +
            (Human == null ? "unknown" : Human.m_name));
      }
      if (pinMap != null && pin != null) pinMap.RemovePin(pin);
    }
  }
}
