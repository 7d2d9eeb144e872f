// Stand-in for the game's Player (input, looking, hovering, interaction, building knowledge), written for this project.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxInteractDistance = 5f;

    // Runtime state, created in Awake.
    private HashSet<string> m_knownMaterial;
    private HashSet<string> m_knownRecipes;
    private float m_lookPitch;
    private bool m_noPlacementCost;
    private bool m_godMode;
    private GameObject m_hovering;
    private bool m_windowOpenLastFrame;
    private Character m_hoveringCreature;
    private bool m_attackHold;

    static Player()
    {
        Engine.Resetting += () => { m_localPlayer = null; s_players.Clear(); };
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    protected override void Awake()
    {
        base.Awake();
        m_knownMaterial = new HashSet<string>();
        m_knownRecipes = new HashSet<string>();
        s_players.Add(this);
        if (m_inventory != null) m_inventory.m_onChanged += LearnMaterials;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong("playerID", 0L) == 0L) zdo.Set("playerID", NewPlayerID());
        if (m_localPlayer == null) m_localPlayer = this;
    }

    private static long NewPlayerID()
    {
        long id = 0;
        while (id == 0) id = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 16) ^ UnityEngine.Random.Range(1, 65535);
        return id;
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    /// <summary>Host helper: makes this the player the local input drives.</summary>
    public void SetLocalPlayer() { m_localPlayer = this; }

    public override bool IsPlayer() { return true; }

    public long GetPlayerID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L;
    }

    public string GetPlayerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "Stranger") : "Stranger";
    }

    /// <summary>Host helper: sets the id and name stored in the player's ZDO.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("playerID", playerID);
        m_nview.GetZDO().Set("playerName", name);
    }

    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg);
    }

    // ---- cheats ----

    public bool NoCostCheat() { return m_noPlacementCost; }
    public void SetNoPlacementCost(bool value) { m_noPlacementCost = value; UpdateAvailablePiecesList(); }
    public bool InGodMode() { return m_godMode; }
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    protected override bool IsInvulnerable() { return m_godMode; }

    // ---- knowledge and building ----

    private void LearnMaterials()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item != null && item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name)) m_knownMaterial.Add(item.m_shared.m_name);
    }

    public bool IsKnownMaterial(string name) { return m_knownMaterial.Contains(name); }

    public bool IsRecipeKnown(string name) { return m_knownRecipes.Contains(name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownPiece(Piece piece)
    {
        if (piece == null || !m_knownRecipes.Add(piece.m_name)) return;
        UpdateAvailablePiecesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, Player.RequirementMode mode)
    {
        if (piece == null) return false;
        Piece.Requirement[] resources = piece.m_resources ?? new Piece.Requirement[0];
        if (mode == RequirementMode.IsKnown || mode == RequirementMode.CanAlmostBuild)
        {
            foreach (Piece.Requirement requirement in resources)
                if (requirement != null && requirement.m_resItem != null && !IsKnownMaterial(requirement.m_resItem.m_itemData.m_shared.m_name)) return false;
            return true;
        }
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement requirement in resources)
        {
            if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0) continue;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
        }
        return true;
    }

    /// <summary>Refreshes the piece table of the equipped build tool.</summary>
    private void UpdateAvailablePiecesList()
    {
        ItemDrop.ItemData tool = GetRightItem();
        PieceTable table = tool == null || tool.m_shared == null ? null : tool.m_shared.m_buildPieces;
        if (table != null) table.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    protected override void OnEquipmentChanged() { UpdateAvailablePiecesList(); }

    /// <summary>
    /// Host helper: places a piece as the hammer does. Null when the requirements are not met.
    /// </summary>
    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (piece == null || !HaveRequirements(piece, RequirementMode.CanBuild)) return null;
        if (!m_noPlacementCost && piece.m_resources != null)
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (requirement != null && requirement.m_resItem != null && requirement.m_amount > 0)
                    m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        GameObject placed = Instantiate(piece.gameObject, position, rotation);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece != null) placedPiece.SetCreator(GetPlayerID());
        return placed;
    }

    // ---- input, looking and hovering ----

    /// <summary>
    /// False while a window that takes the keys is open, or was open at the end of the last frame
    /// (so the key that closed it does not also act in the world).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !m_windowOpenLastFrame && !WindowOpen();
    }

    private static bool WindowOpen()
    {
        // Only these four windows block input here, whereas the game's TakeInput also checks
        // others, such as the map and text input.
        return Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() ||
            (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible());
    }

    protected virtual void LateUpdate()
    {
        if (this == m_localPlayer) m_windowOpenLastFrame = WindowOpen();
    }

    protected virtual void Update()
    {
        if (this != m_localPlayer || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead()) return;
        bool input = TakeInput();
        if (input) SetMouseLook(Vector2.zero);
        Vector3 move = Vector3.zero;
        if (input)
        {
            if (ZInput.GetButton("Forward")) move += Vector3.forward;
            if (ZInput.GetButton("Backward")) move += Vector3.back;
            if (ZInput.GetButton("Left")) move += Vector3.left;
            if (ZInput.GetButton("Right")) move += Vector3.right;
        }
        bool attack = input && ZInput.GetButtonDown("Attack");
        bool attackHold = input && ZInput.GetButton("Attack");
        bool secondary = input && ZInput.GetButtonDown("SecondaryAttack");
        bool secondaryHold = input && ZInput.GetButton("SecondaryAttack");
        bool block = input && ZInput.GetButtonDown("Block");
        bool blockHold = input && ZInput.GetButton("Block");
        bool jump = input && ZInput.GetButtonDown("Jump");
        bool crouch = input && ZInput.GetButton("Crouch");
        bool run = input && ZInput.GetButton("Run");
        SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold, jump, crouch, run, false, false);
        UpdateHover();
        // Keys 1-8 use the item in that slot of the first inventory row (the hotbar).
        for (int slot = 0; input && slot < 8; slot++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + slot) && m_inventory.GetItemAt(slot, 0) != null) UseItem(null, m_inventory.GetItemAt(slot, 0), false);
        if (input && ZInput.GetButtonDown("Use") && m_hovering != null)
        {
            bool alt = ZInput.GetButton("AltPlace");
            Interact(m_hovering, false, alt);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        Quaternion yaw = GetLookYaw() * Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        ApplyLook(yaw);
    }

    private void ApplyLook(Quaternion yaw)
    {
        Vector3 dir = yaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
        SetLookFields(yaw, dir);
        transform.rotation = yaw;
    }

    /// <summary>
    /// The block, blockHold, jump, crouch, autoRun and dodge arguments are accepted but ignored
    /// here, whereas the game's SetControls acts on them; here a secondary attack starts only when
    /// attack or attackHold is also set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        Vector3 world = GetLookYaw() * movedir;
        world.y = 0f;
        SetMoveDir(world);
        SetRun(run);
        m_attackHold = attackHold;
        if ((attack || attackHold) && !InAttack())
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            if (weapon != null && weapon.m_shared.m_buildPieces == null) StartAttack(null, secondaryAttack);
        }
    }

    /// <summary>Host helper: turns the view to look at a point.</summary>
    public void SetLook(Vector3 target)
    {
        Vector3 dir = target - GetEyePoint();
        if (dir.sqrMagnitude < 0.000001f) return;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        Quaternion yaw = flat.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(flat.normalized, Vector3.up) : GetLookYaw();
        m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        ApplyLook(yaw);
    }

    /// <summary>Host helper: moves the player to a point at once.</summary>
    public void Teleport(Vector3 position)
    {
        transform.position = position;
        if (m_body != null) { m_body.position = position; m_body.linearVelocity = Vector3.zero; }
    }

    /// <summary>Finds the object under the crosshair along the look direction from the eye.</summary>
    private void UpdateHover()
    {
        m_hovering = null; m_hoveringCreature = null;
        Vector3 origin = GetEyePoint();
        Vector3 dir = GetLookDir();
        RaycastHit[] hits = Physics.RaycastAll(origin, dir, 50f, -1, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            if (Vector3.Distance(GetEyePoint(), hit.point) > m_maxInteractDistance) break;
            m_hovering = hit.collider.gameObject;
            m_hoveringCreature = hit.collider.GetComponentInParent<Character>();
            break;
        }
    }

    public GameObject GetHoverObject() { return m_hovering; }
    public Character GetHoverCreature() { return m_hoveringCreature; }

    /// <summary>Hover text of the object under the crosshair ("" when none).</summary>
    public string GetHoveringText()
    {
        if (m_hovering == null) return "";
        Hoverable hoverable = m_hovering.GetComponentInParent<Hoverable>();
        return hoverable == null ? "" : hoverable.GetHoverText();
    }

    internal override bool AttackHeld() { return m_attackHold; }

    protected override GameObject GetUseTarget() { return m_hovering; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }
}
