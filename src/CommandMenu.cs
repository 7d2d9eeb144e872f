/*
 * Runs an in-game villager command menu as a state machine over one stage field, which Update
 * checks every frame. Panel stages (command list, class orders, tribe, summon anchor, mine,
 * gatherer hut) run on button clicks and periodic refreshes. Aiming stages pick villagers, a mine,
 * ground points or painted grid cells with the crosshair. Every move between stages goes through
 * SetStage, which switches the visible panel and the cursor lock. Orders finish through Done or
 * Cancel, which call Close to clear the selection, highlights and previews and then show a timed
 * result hint. EnsureUI builds all UI objects once, and it must run before SetStage is first
 * called.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VillageCompanion {
    /// <summary>
    /// A high execution order makes Update and LateUpdate run after scripts with lower order
    /// values, so the cursor release in LateUpdate comes late in each frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class CommandMenu : MonoBehaviour {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static properties below report false while it
        /// is null.
        /// </summary>
        internal static CommandMenu Instance;

        /// <summary>
        /// Closed means nothing is open. Menu through HutMenu are panel stages that Choosing
        /// reports, with a free cursor. SelectVillager, SelectMine, Ground and Paint aim with the
        /// crosshair and keep the cursor locked.
        /// </summary>
        enum Stage {
            Closed,
            Menu,
            ClassMenu,
            TribeMenu,
            AnchorMenu,
            MineMenu,
            HutMenu,
            SelectVillager,
            SelectMine,
            Ground,
            Paint
        }

        GameObject classPanel;
        TextMeshProUGUI classTitle;
        /// <summary>
        /// Class key shared by every selected villager, taken from the first one in
        /// ConfirmClassSelection; later stages compare the selection against it and force a
        /// reselect when any villager no longer matches.
        /// </summary>
        string selectedClass;
        Stage stage;
        /// <summary>
        /// Key of the pending order, for example "class", "follow", "defend" or "haul"; Label turns
        /// it into display text, and the E handler, BeginClassOrder and ApplyCommand branch on it.
        /// </summary>
        string command;
        string message;
        /// <summary>
        /// Set to each villager in turn while ApplyCommand loops, and cleared by Close.
        /// </summary>
        Villager selected;
        /// <summary>
        /// Villager under the crosshair during SelectVillager, recomputed every frame by
        /// AimVillager.
        /// </summary>
        Villager aimed;
        GameObject uiRoot;
        GameObject panel;
        GameObject hintBox;
        TextMeshProUGUI hint;
        LineRenderer routeLine;
        LineRenderer targetLine;
        Material lineMaterial;
        /// <summary>
        /// True from a left press on valid ground until the button is released in the Ground stage,
        /// while patrol points are being sampled.
        /// </summary>
        bool drawing;
        /// <summary>
        /// Refreshed every frame in the Ground and Paint stages by AimGround; ground is only
        /// meaningful while hasGround is true.
        /// </summary>
        bool hasGround;
        Vector3 ground;
        /// <summary>
        /// Frame on which the current stage began; input handlers require a later frame, so the
        /// click or key press that opened a stage is not also handled inside it.
        /// </summary>
        int stageFrame;
        /// <summary>
        /// Unscaled time until which the result hint stays on screen after Done; while the menu is
        /// closed, Update hides hintBox once this time has passed.
        /// </summary>
        float messageUntil;
        /// <summary>
        /// Close sets this 0.2 seconds ahead, so BlockGameplay stays true briefly after the menu
        /// shuts.
        /// </summary>
        float releaseBlockUntil;
        Harmony patches;
        TMP_FontAsset nativeFont;
        Sprite panelSprite;
        Sprite buttonSprite;
        GameObject anchorPanel;
        SummonAnchor currentAnchor;
        TextMeshProUGUI anchorStatus;
        Button summonButton;
        GameObject paintPreview;
        Mesh paintMesh;
        Material paintMaterial;
        /// <summary>
        /// Copied from the HaulBrushRadius setting and clamped to the range 2 to 10 when a Ground
        /// or Paint stage begins.
        /// </summary>
        float brushRadius;
        /// <summary>
        /// Origin and yaw of the paint grid. SetStage(Paint) zeroes them, and PaintArea sets them
        /// once per session from the nearest floor snap point, if one exists.
        /// </summary>
        Vector3 gridOrigin;
        float gridYaw;
        /// <summary>
        /// False until PaintArea has looked for floor pieces in this Paint session, so the grid
        /// alignment is chosen once and then stays fixed.
        /// </summary>
        bool gridReady;
        GameObject minePanel;
        VillagerMine currentMine;
        TextMeshProUGUI mineStatus;
        GameObject tribePanel;
        GameObject tribeRows;
        TMP_InputField tribeName;
        TextMeshProUGUI tribeStatus;
        /// <summary>
        /// Unscaled time of the next allowed tribe rebuild; buttons set it to 0 so the change shows
        /// on the next frame.
        /// </summary>
        float nextTribeRefresh;
        /// <summary>
        /// Zero-based page of tribe rows, six rows per page; RefreshTribe clamps it to the pages
        /// that exist.
        /// </summary>
        int tribePage;
        /// <summary>
        /// Page number plus all row labels from the last render; an identical signature lets
        /// RefreshTribe skip destroying and rebuilding the rows.
        /// </summary>
        string tribeSignature;
        Button tribeCreate;
        Button tribeLeave;
        GameObject hutPanel;
        GathererHutJob currentHut;
        TextMeshProUGUI hutStatus;
        TextMeshProUGUI hutSampleLabel;
        /// <summary>
        /// Hut worker list page (four rows per page) and index into GathererRules.Samples; the
        /// arrow buttons wrap the sample index around.
        /// </summary>
        int hutPage;
        int hutSample;
        float nextHutRefresh;

        /// <summary>
        /// Villagers picked for the current order, in click order; ConfirmClassSelection and
        /// BuildClassOrders read selection[0] as the reference villager.
        /// </summary>
        readonly List<Villager> selection = new List<Villager>();
        /// <summary>
        /// One ring renderer per selected villager, reused across frames and destroyed only in
        /// Close.
        /// </summary>
        readonly Dictionary<Villager, LineRenderer> selectionRings =
            new Dictionary<Villager, LineRenderer>();
        /// <summary>
        /// Highlight components added to the villagers themselves; ShowSelection removes the ones
        /// whose villager has left the selection.
        /// </summary>
        readonly Dictionary<Villager, VillagerSelectionHighlight> selectionHighlights =
            new Dictionary<Villager, VillagerSelectionHighlight>();
        /// <summary>
        /// Patrol waypoints in the Ground stage (at most 64) or painted cell centres in the Paint
        /// stage (at most 4096).
        /// </summary>
        readonly List<Vector3> points = new List<Vector3>();
        string anchorFeedback = "";
        /// <summary>
        /// Index i matches MineRules.Ores[i]; Update enables each button only when the player has
        /// discovered that ore.
        /// </summary>
        readonly List<Button> oreButtons = new List<Button>();
        string mineFeedback = "";
        readonly List<Villager> hutSelection = new List<Villager>();
        readonly List<Button> hutWorkerButtons = new List<Button>();
        readonly List<TextMeshProUGUI> hutWorkerLabels = new List<TextMeshProUGUI>();
        /// <summary>
        /// Replaced on every hut refresh and sorted by name; a worker row button reads index
        /// hutPage*4+row from it.
        /// </summary>
        List<Villager> hutCandidates = new List<Villager>();
        string hutFeedback = "";

        /// <summary>
        /// True for every stage except Closed.
        /// </summary>
        internal static bool Active {
            get {
                return Instance != null && Instance.stage != Stage.Closed;
            }
        }

        /// <summary>
        /// True while the menu is open and for 0.2 seconds after Close, using releaseBlockUntil.
        /// </summary>
        internal static bool BlockGameplay {
            get {
                return Instance != null
                    && (Active || Time.unscaledTime < Instance.releaseBlockUntil);
            }
        }

        /// <summary>
        /// True for the six panel stages, where the mouse must stay free to click buttons.
        /// </summary>
        internal static bool Choosing {
            get {
                return Instance != null && (
                    Instance.stage == Stage.Menu || Instance.stage == Stage.ClassMenu
                    || Instance.stage == Stage.TribeMenu
                    || Instance.stage == Stage.AnchorMenu
                    || Instance.stage == Stage.MineMenu
                    || Instance.stage == Stage.HutMenu);
            }
        }

        /// <summary>
        /// Unlocks and shows the cursor through ZCursor and Unity's Cursor. It also calls ZCursor's
        /// SetVisible method with true, found by name through AccessTools reflection.
        /// </summary>
        internal static void ReleaseMenuCursor() {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            AccessTools.Method(typeof(ZCursor), "SetVisible")
                .Invoke(null, new object[] { true });
            Cursor.visible = true;
        }

        /// <summary>
        /// Runs every frame a panel stage is open, so the cursor ends the frame free even if
        /// something earlier in the frame locked it.
        /// </summary>
        void LateUpdate() {
            if (Choosing) ReleaseMenuCursor();
        }

        /// <summary>
        /// Does nothing for a null mine, an already open menu, or another open game window. Update
        /// closes the mine panel once the player is more than 4 metres away.
        /// </summary>
        internal void OpenMine(VillagerMine mine) {
            if (mine == null || Active || OtherUI()) return;
            EnsureUI();
            currentMine = mine;
            mineFeedback = "";
            SetStage(Stage.MineMenu);
        }

        /// <summary>
        /// Same rules as OpenMine: it is ignored when the menu or another game window is open, and
        /// Update closes it beyond 4 metres from the anchor.
        /// </summary>
        internal void OpenAnchor(SummonAnchor anchor) {
            if (anchor == null || Active || OtherUI()) return;
            EnsureUI();
            currentAnchor = anchor;
            anchorFeedback = "";
            SetStage(Stage.AnchorMenu);
            Plugin.Instance.Log("Summon Anchor menu opened at "
                + anchor.transform.position.ToString("F1"));
        }

        /// <summary>
        /// PatchAll applies every Harmony patch class in this assembly under this Harmony id;
        /// OnDestroy removes them by the same id.
        /// </summary>
        void Awake() {
            Instance = this;
            patches = new Harmony("local.valheim.villagecompanion.menu");
            patches.PatchAll(typeof(CommandMenu).Assembly);
        }

        /// <summary>
        /// True while the inventory, game menu, console, chat dialog or large map is open; the
        /// command menu will not open then, and Update closes it if one appears.
        /// </summary>
        bool OtherUI() {
            return InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                || (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible())
                || (Minimap.instance != null
                    && Minimap.instance.m_mode == Minimap.MapMode.Large);
        }

        /// <summary>
        /// Checks run in a fixed order. Loss of the player or scene comes first, then other open
        /// windows, then the period toggle, the closed-state hint timer and Escape. Next come the
        /// panel stage refreshes, and last the aiming stages, each of which returns once handled.
        /// </summary>
        void Update() {
            var player = Player.m_localPlayer;
            // A missing or dead local player, or no scene, shuts the menu so no stage keeps
            // references into a world that is going away.
            if (player == null || player.IsDead() || ZNetScene.instance == null) {
                if (Active) Close();
                return;
            }
            if (OtherUI()) {
                if (Active) Close();
                return;
            }
            // Period toggles the menu, but not while the tribe name field has focus, so a typed
            // full stop is not taken as a close.
            if (Input.GetKeyDown(KeyCode.Period)
                && (tribeName == null || !tribeName.isFocused)) {
                if (Active) Close();
                else { EnsureUI(); SetStage(Stage.Menu); }
                return;
            }
            // While closed, the only work is hiding the last result hint after its five seconds.
            if (!Active) {
                if (hintBox != null)
                    hintBox.SetActive(Time.unscaledTime < messageUntil);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) {
                Close();
                return;
            }
            // Panel stages refresh their own contents here and return before any aiming logic
            // runs.
            if (stage == Stage.HutMenu) {
                RefreshHut();
                return;
            }
            if (stage == Stage.TribeMenu) {
                RefreshTribe();
                return;
            }
            if (stage == Stage.MineMenu) {
                // The mine panel only stays open within 4 metres of the mine; status text is
                // rewritten every frame so timers in it stay current.
                if (currentMine == null
                    || Vector3.Distance(player.transform.position,
                        currentMine.transform.position) > 4f) {
                    Close();
                    return;
                }
                mineStatus.text = currentMine.Status() + "\n" + mineFeedback;
                for (var i = 0; i < oreButtons.Count; i++)
                    oreButtons[i].interactable =
                        VillagerMine.Discovered(player, MineRules.Ores[i]);
                return;
            }
            if (stage == Stage.AnchorMenu) {
                if (currentAnchor == null
                    || Vector3.Distance(player.transform.position,
                        currentAnchor.transform.position) > 4f) {
                    Close();
                    return;
                }
                // Seconds until the anchor can summon again. The button is enabled at zero or
                // below, and the text rounds up, so 12.3 remaining shows as 13 seconds.
                var remaining = currentAnchor.Remaining();
                summonButton.interactable = remaining <= 0d;
                anchorStatus.text = (remaining > 0d
                    ? "Recharging · " + Math.Ceiling(remaining) + " seconds"
                    : "Ready to summon a villager")
                    + "\n" + anchorFeedback;
                return;
            }
            // An open class panel whose villagers have become invalid or changed class sends the
            // player back to pick a new group.
            if (stage == Stage.ClassMenu
                && (!SelectionValid()
                    || selection.Exists(v => VillagerClasses.Get(v) != selectedClass))) {
                ReselectClasses();
                return;
            }
            // The Menu stage and a still-valid ClassMenu need no per-frame work; their buttons
            // drive everything.
            if (Choosing) return;
            // The aiming stages below cast rays from the main camera, so without one the order is
            // cancelled with a message.
            if (Camera.main == null) {
                Cancel("Camera unavailable.");
                return;
            }
            if (stage == Stage.SelectVillager) {
                // Drops selected villagers that were destroyed, died, or whose network view this
                // client no longer owns, before they are drawn or counted.
                selection.RemoveAll(v =>
                    v == null || v.Human.IsDead() || !v.View.IsOwner());
                aimed = AimVillager();
                ShowTarget(aimed);
                ShowSelection();
                SetHint("<b>" + Label(command) + " · " + selection.Count
                    + " selected</b>\n"
                    + (aimed == null ? "Aim at a villager within 30 metres"
                        : aimed.Human.m_name + (selection.Contains(aimed)
                            ? " · Selected" : " · Click to select"))
                    + "\n<color=#e8b84e>[Left click]</color> Select / deselect"
                    + "    <color=#e8b84e>[E]</color> Confirm group"
                    + "    <color=#e8b84e>[Esc]</color> Cancel");
                // A click needs an aimed villager and a frame after the stage began; when TryClaim
                // returns false, the villager's selection is left unchanged.
                if (Input.GetMouseButtonDown(0) && aimed != null
                    && Time.frameCount > stageFrame) {
                    if (!aimed.TryClaim(player)) {
                        SetHint("Villager claim denied or pending. Only its "
                            + "claimant can give orders.");
                        return;
                    }
                    // Remove returns true when the villager was already selected, so a click
                    // toggles membership.
                    var wasSelected = selection.Remove(aimed);
                    if (!wasSelected) selection.Add(aimed);
                    Plugin.Instance.Log("Menu selection="
                        + (wasSelected ? "removed" : "added")
                        + " villager=" + aimed.Human.m_name
                        + " id=" + aimed.Human.GetZDOID()
                        + " count=" + selection.Count + " command=" + command);
                    ShowSelection();
                }
                // E confirms the group and routes on command: class opens the class panel, mine
                // aims at a mine, defend draws on ground, haul, farm and animal paint cells, and
                // anything else is applied at once.
                if (Input.GetKeyDown(KeyCode.E) && Time.frameCount > stageFrame) {
                    if (selection.Count == 0) {
                        // The hint is rewritten next frame, so the notice keeps the message on screen.
                        SetHint("Click at least one villager before pressing E.");
                        VillagerInventory.Notice("Click at least one villager before pressing E.");
                        return;
                    }
                    Plugin.Instance.Log(
                        "Menu group confirmed: count=" + selection.Count
                        + " command=" + command);
                    if (command == "class") ConfirmClassSelection();
                    else if (command == "mine") {
                        SetStage(Stage.SelectMine);
                        ShowTarget(null);
                    } else if (command == "defend" || command == "haul"
                        || command == "farm" || command == "animal") {
                        points.Clear();
                        brushRadius = Mathf.Clamp(
                            Plugin.Instance.HaulBrushRadius.Value, 2f, 10f);
                        SetStage(command == "defend" ? Stage.Ground : Stage.Paint);
                        ShowTarget(null);
                    }
                    else ApplyCommand();
                }
                return;
            }
            // In SelectMine, Ground and Paint, any selected villager becoming invalid cancels the
            // whole order, because these stages have no way to pick again.
            if (!SelectionValid()) {
                Cancel("A selected villager is unavailable. Select the group again.");
                return;
            }
            // A class change during these stages sends the player back to reselect instead of
            // assigning work to a mixed group.
            if ((stage == Stage.SelectMine || stage == Stage.Paint || stage == Stage.Ground)
                && selection.Exists(v => VillagerClasses.Get(v) != selectedClass)) {
                ReselectClasses();
                return;
            }
            ShowSelection();
            if (stage == Stage.SelectMine) {
                // Each frame the hint is rewritten and the aimed mine looked up; a null mine means
                // the click is ignored.
                var mine = AimMine();
                SetHint("<b>Mine · " + selection.Count + " villagers</b>\n"
                    + "Aim at a Village Mine and left click to assign"
                    + " · Maximum 3 miners\n"
                    + "Every selected villager needs a pickaxe"
                    + "    <color=#e8b84e>[Esc]</color> Cancel");
                if (Time.frameCount > stageFrame
                    && Input.GetMouseButtonDown(0) && mine != null) {
                    string message;
                    // Assign gets its own copy of the selection. On success Done closes the menu;
                    // on failure the message is shown and the stage stays open for another try.
                    if (mine.Assign(player, new List<Villager>(selection),
                        out message)) Done(message);
                    else {
                        SetHint(message);
                        VillagerInventory.Notice(message);
                    }
                }
                return;
            }
            // Ground and Paint share this per-frame ground aim; the branch below splits them.
            hasGround = AimGround(out ground);
            if (stage == Stage.Paint) {
                PaintArea();
            } else {
            SetHint("<b>Defend · " + selection.Count + " villagers</b>\n"
                + (hasGround ? "Click: guard this spot"
                    + "   Hold left click + aim: draw patrol"
                    : "Aim at clear ground within 60 metres")
                + "\nRelease left click to confirm"
                + "    <color=#e8b84e>[. / Esc]</color> Cancel");
            // Ignores mouse input on the frame the Ground stage began, so the click that confirmed
            // the group does not also place a point.
            if (Time.frameCount <= stageFrame) return;
            // Each new press starts a fresh route at the aimed point, replacing any earlier one.
            if (Input.GetMouseButtonDown(0) && hasGround) {
                points.Clear();
                points.Add(ground);
                drawing = true;
            }
            // While held, the aimed point is added only when it is 1 to 6 metres from the last
            // point and the route stays within 100 metres. Example: a 0.5 m move is skipped and a
            // 3 m move is added. A sudden 8 m jump adds nothing until the aim comes back within 6
            // m of the last point.
            if (drawing && Input.GetMouseButton(0) && hasGround && points.Count < 64) {
                var previous = points[points.Count - 1];
                if (Vector3.Distance(previous, ground) >= 1f
                    && Vector3.Distance(previous, ground) <= 6f
                    && RouteLength() + Vector3.Distance(previous, ground) <= 100f)
                    points.Add(ground);
            }
            PreviewGround();
            // Releasing the button ends drawing and either assigns the route or reports why it
            // could not.
            if (drawing && Input.GetMouseButtonUp(0)) {
                drawing = false;
                // Exceptions thrown while assigning defence end the order through Cancel, with the
                // exception's message as the result text.
                try {
                    // Releasing over invalid ground throws the route away but keeps the Ground
                    // stage open for another attempt.
                    if (!hasGround) {
                        points.Clear();
                        SetHint("Release over valid ground to confirm. Try again.");
                        VillagerInventory.Notice("Release over valid ground to confirm. Try again.");
                        return;
                    }
                    // A route shorter than 1.5 metres counts as a click and collapses to its first
                    // point. Example: two points 1.2 m apart become a single guard spot.
                    if (RouteLength() < 1.5f) {
                        var point = points[0];
                        points.Clear();
                        points.Add(point);
                    }
                    // Each villager gets its own copy of the points, so later edits to this list
                    // do not reach them.
                    foreach (var villager in selection) villager.SetDefense(new List<Vector3>(points));
                    Done((points.Count == 1 ? "Guard spot" : "Patrol route")
                        + " assigned to " + selection.Count + " villagers.");
                }
                catch (Exception error) { Cancel(error.Message); }
            }
            }
        }

        /// <summary>
        /// Sums the straight segment lengths in order. Example: (0,0,0), (3,0,0), (3,0,4) gives 3 +
        /// 4 = 7; zero or one point gives 0.
        /// </summary>
        float RouteLength() {
            float distance = 0f;
            for (int i = 1; i < points.Count; i++)
                distance += Vector3.Distance(points[i - 1], points[i]);
            return distance;
        }

        /// <summary>
        /// Clears the group and returns to villager picking with the class command, so the next E
        /// goes through ConfirmClassSelection again.
        /// </summary>
        void ReselectClasses() {
            selection.Clear();
            ShowSelection();
            command = "class";
            SetStage(Stage.SelectVillager);
            VillagerInventory.Notice(
                "Select villagers of the same class. Please reselect your group.");
        }

        /// <summary>
        /// The first villager's class becomes the group's class; the group must be valid and every
        /// member must share that class before the panel is built.
        /// </summary>
        void ConfirmClassSelection() {
            if (!SelectionValid()) { ReselectClasses(); return; }
            selectedClass = VillagerClasses.Get(selection[0]);
            if (selection.Exists(villager =>
                VillagerClasses.Get(villager) != selectedClass)) {
                ReselectClasses();
                return;
            }
            BuildClassOrders();
            SetStage(Stage.ClassMenu);
            ShowTarget(null);
        }

        /// <summary>
        /// Called from class panel buttons. It checks the group again, since it may have changed
        /// while the panel was open, then dispatches the same way the E key does.
        /// </summary>
        void BeginClassOrder(string value) {
            if (!SelectionValid() || selection.Exists(villager =>
                VillagerClasses.Get(villager) != selectedClass)) {
                ReselectClasses();
                return;
            }
            command = value;
            if (value == "mine") SetStage(Stage.SelectMine);
            else if (value == "defend" || value == "haul" || value == "farm" || value == "animal") {
                points.Clear();
                brushRadius = Mathf.Clamp(Plugin.Instance.HaulBrushRadius.Value, 2f, 10f);
                SetStage(value == "defend" ? Stage.Ground : Stage.Paint);
            }
            else ApplyCommand();
        }

        /// <summary>
        /// Destroys and rebuilds the class panel on every confirmation, because its title, height
        /// and rows depend on the class and the group size. The animal class uses a taller 740
        /// layout with a row per species.
        /// </summary>
        void BuildClassOrders() {
            if (classPanel != null) Destroy(classPanel);
            classPanel = Box("ClassOrders", uiRoot.transform,
                new Vector2(520f, selectedClass == "animal" ? 740f : 360f), Vector2.zero,
                panelSprite);
            classTitle = Text("ClassTitle", classPanel.transform,
                VillagerClasses.Name(selectedClass) + " · "
                + selection.Count + " selected", new Vector2(470f, 60f),
                new Vector2(0f, selectedClass == "animal" ? 320f : 125f), 30f,
                new Color(1f, .76f, .28f));
            // Maps the class key to the command it runs: defender runs defend, harvest runs farm,
            // and any other class uses its own key.
            var work = selectedClass == "defender" ? "defend"
                : selectedClass == "harvest" ? "farm" : selectedClass;
            MenuButton(classPanel.transform, Label(work), new Vector2(440f, 48f),
                new Vector2(0f, selectedClass == "animal" ? 240f : 45f),
                () => BeginClassOrder(work));
            MenuButton(classPanel.transform, "Stop work / stand here", new Vector2(440f, 48f),
                new Vector2(0f, selectedClass == "animal" ? 180f : -15f),
                () => BeginClassOrder("place"));
            MenuButton(classPanel.transform, "Reselect villagers",
                new Vector2(440f, 48f), new Vector2(0f,
                    selectedClass == "animal" ? 120f : -75f),
                () => {
                    selection.Clear();
                    ShowSelection();
                    command = "class";
                    SetStage(Stage.SelectVillager);
                });
            if (selectedClass == "animal") {
                Text("AnimalKeepHint", classPanel.transform,
                    "Keep adults per species (2–50)", new Vector2(460f, 40f),
                    new Vector2(0f, 60f), 21f, Color.white);
                // One row per species, placed 60 units lower for each index.
                for (var i = 0; i < VillagerAnimalKeeper.Species.Length; i++) {
                    var species = VillagerAnimalKeeper.Species[i];
                    // The first villager's value is the starting count; if any other villager
                    // keeps a different value, the label shows Mixed until a button is pressed.
                    var count = selection[0].GetComponent<VillagerAnimalKeeper>()
                        .Keep(species);
                    var consistent = selection.TrueForAll(villager =>
                        villager.GetComponent<VillagerAnimalKeeper>().Keep(species) == count);
                    var label = Text("AnimalKeepCount", classPanel.transform,
                        VillagerAnimalKeeper.Names[i] + ": "
                        + (consistent ? count.ToString() : "Mixed"),
                        new Vector2(280f, 45f), new Vector2(0f, -i * 60f),
                        23f, new Color(1f, .78f, .3f));
                    // The minus and plus closures share this iteration's count, so both buttons
                    // step from the same value. The result goes through AnimalKeeperRules.Keep, is
                    // written to every selected villager, and replaces any Mixed label.
                    var name = VillagerAnimalKeeper.Names[i];
                    MenuButton(classPanel.transform, "−", new Vector2(65f, 45f),
                        new Vector2(-185f, -i * 60f), () => {
                            count = AnimalKeeperRules.Keep(count - 1);
                            foreach (var villager in selection)
                                villager.GetComponent<VillagerAnimalKeeper>()
                                    .SetKeep(species, count);
                            label.text = name + ": " + count;
                        });
                    MenuButton(classPanel.transform, "+", new Vector2(65f, 45f),
                        new Vector2(185f, -i * 60f), () => {
                            count = AnimalKeeperRules.Keep(count + 1);
                            foreach (var villager in selection)
                                villager.GetComponent<VillagerAnimalKeeper>()
                                    .SetKeep(species, count);
                            label.text = name + ": " + count;
                        });
                }
                Text("AnimalKeepFooter", classPanel.transform,
                    "Founding adults and babies are preserved.\nOnly excess grown offspring are harvested.\nFood and all output need matching chests.",
                    new Vector2(460f, 95f), new Vector2(0f, -265f), 19f, Color.white);
            }
            Text("ClassFooter", classPanel.transform, "[Esc / .] Close",
                new Vector2(460f, 35f), new Vector2(0f,
                selectedClass == "animal" ? -330f : -140f), 19f, Color.white);
        }

        /// <summary>
        /// Paints 2-metre grid cells with the mouse and assigns them on E; the grid is aligned to a
        /// nearby wooden or stone floor when one is found.
        /// </summary>
        void PaintArea() {
            string mode = command == "animal" ? "Animals" : command == "farm" ? "Farm" : "Haul";
            SetHint("<b>" + mode + " · " + selection.Count + " villagers · "
                + points.Count + " grid cells</b>\n" + "<color=#e8b84e>[Left click / drag]</color> Select 2m cells   <color=#e8b84e>[Right click]</color> Erase\n"
                + "<color=#e8b84e>[E]</color> Confirm area    <color=#e8b84e>[. / Esc]</color> Cancel");
            if (Time.frameCount <= stageFrame) return;
            // The first frame with valid ground looks for pieces within 10 metres and takes the
            // snap point closest to the aim from wood_floor or stone_floor pieces. If none is
            // found, the grid keeps the zero origin and yaw that SetStage set.
            if (hasGround && !gridReady) {
                var snap = new List<Transform>();
                var pieces = new List<Piece>();
                Piece.GetSnapPoints(ground, 10f, snap, pieces);
                float nearest = float.MaxValue;
                foreach (var piece in pieces) {
                    // Unity adds "(Clone)" to the names of instantiated objects, so it is removed
                    // before the prefix test.
                    var name = piece.name.Replace("(Clone)", "");
                    if (!name.StartsWith("wood_floor")
                        && !name.StartsWith("stone_floor")) continue;
                    var floorSnap = new List<Transform>();
                    piece.GetSnapPoints(floorSnap);
                    foreach (var point in floorSnap) {
                        var distance = Vector3.Distance(ground, point.position);
                        if (distance < nearest) {
                            nearest = distance;
                            gridOrigin = point.position;
                            gridYaw = piece.transform.eulerAngles.y;
                        }
                    }
                }
                gridReady = true;
            }
            // The aimed point is snapped to its grid cell centre; when there is no ground, the
            // cell is unused because every edit below also needs hasGround.
            var cell = hasGround ? HaulArea.GridCell(ground, gridOrigin, gridYaw) : Vector3.zero;
            bool changed = false;
            // Holding left adds the cell unless a painted cell is already within 0.1 metres of it
            // on the horizontal plane. Height is ignored, so the same cell on a slope is not added
            // twice. Painting stops at 4096 cells.
            if (hasGround && Input.GetMouseButton(0) && points.Count < 4096
                && !points.Exists(p => {
                    var d=p-cell;d.y=0f;return d.sqrMagnitude<.01f;})) {
                points.Add(cell);
                changed=true;
            }
            // Holding right removes every painted cell matching the aimed cell on the horizontal
            // plane.
            if (hasGround && Input.GetMouseButton(1))
                changed|=points.RemoveAll(p=>{
                    var d=p-cell;d.y=0f;return d.sqrMagnitude<.01f;})>0;
            // The preview mesh is rebuilt only when cells changed, and the old mesh is destroyed
            // first.
            if (changed) {
                if (paintMesh!=null) Destroy(paintMesh);
                paintMesh=HaulArea.GridMesh(points,gridYaw);
                paintPreview.GetComponent<MeshFilter>().sharedMesh=paintMesh;
            }
            paintPreview.SetActive(points.Count>0);
            // The route line outlines the hovered cell through five corner positions from
            // HaulArea.CellCorner, and is hidden when there is no ground.
            routeLine.positionCount = hasGround ? 5 : 0;
            if (hasGround)
                for (int i=0;i<5;i++)
                    routeLine.SetPosition(i,HaulArea.CellCorner(cell,gridYaw,i));
            // E with no cells shows a message and keeps painting. Otherwise the area is assigned,
            // and any exception, including the missing cultivator check, ends the order through
            // Cancel.
            if (Input.GetKeyDown(KeyCode.E)) {
                // The hint is rewritten next frame, so the notice keeps the message on screen.
                if (points.Count == 0) {
                    SetHint("Paint an area before pressing E.");
                    VillagerInventory.Notice("Paint an area before pressing E.");
                }
                else try {
                    // For farming, each selected villager must carry an item whose key is
                    // Cultivator; one without it cancels the whole order.
                    if (command == "farm" && selection.Exists(villager =>
                        !villager.Human.GetInventory().GetAllItems().Exists(item =>
                            ChestFilters.ItemKey(item) == "Cultivator")))
                        throw new Exception("Give every selected farmer a cultivator first.");
                    // Each villager's hauler gets its own copy of the cells, the -1 argument, a
                    // farming flag and the grid yaw.
                    foreach (var villager in selection)
                        villager.GetComponent<VillagerHauler>().Assign(
                            new List<Vector3>(points), -1f, command == "farm", gridYaw);
                    Done((command == "farm" ? "Farming" : "Hauling")
                        + " area assigned to " + selection.Count + " villagers.");
                }
                catch (Exception error) { Cancel(error.Message); }
            }
        }

        /// <summary>
        /// A ray through the centre of the screen, which serves as the crosshair for all aiming.
        /// </summary>
        static Ray AimRay() {
            return Camera.main.ViewportPointToRay(new Vector3(.5f, .5f, 0f));
        }

        /// <summary>
        /// First finds the nearest villager along the ray among those without an enabled collider,
        /// using a point 1 metre above their position. A physics raycast then decides: the first
        /// non-player hit either lies beyond that candidate, giving the candidate, or is itself a
        /// villager within 30 metres. Any other hit blocks the aim and gives null.
        /// </summary>
        Villager AimVillager() {
            var ray = AimRay();
            Villager found = null;
            float best = 35f;
            foreach (var villager in Plugin.Instance.villagers) {
                if (villager == null || villager.Human.IsDead()
                    || Vector3.Distance(villager.transform.position,
                        Player.m_localPlayer.transform.position) > 30f) continue;
                var villagerCollider = villager.GetComponent<Collider>();
                // Villagers with an enabled collider are skipped here, because the raycast below
                // can hit them directly.
                if (villagerCollider != null && villagerCollider.enabled) continue;
                // The villager counts when it lies ahead of the camera, nearer than the best so
                // far (starting at 35 metres), and within about 0.77 metres of the ray, since the
                // squared distance must be under 0.6.
                var offset = villager.transform.position + Vector3.up - ray.origin;
                float along = Vector3.Dot(offset, ray.direction);
                if (along > 0f && along < best
                    && (offset - ray.direction * along).sqrMagnitude < .6f) {
                    found = villager;
                    best = along;
                }
            }
            var hits = Physics.RaycastAll(ray, 35f, ~0,
                QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits) {
                if (hit.collider.GetComponentInParent<Player>() != null) continue;
                // Example: a candidate 10 m along the ray and a wall hit at 12 m returns the
                // candidate; a wall at 6 m comes first and returns null, so walls block selection.
                if (found != null && best < hit.distance) return found;
                var villager = hit.collider.GetComponentInParent<Villager>();
                if (villager != null && !villager.Human.IsDead()
                    && Vector3.Distance(villager.transform.position,
                        Player.m_localPlayer.transform.position) <= 30f)
                    return villager;
                return null;
            }
            return found;
        }

        /// <summary>
        /// Only the first hit that is not a character matters. It must be terrain, flat enough
        /// (normal y of 0.65 or more, roughly 49 degrees of slope or less) and within 60 metres of
        /// the player; otherwise there is no ground.
        /// </summary>
        bool AimGround(out Vector3 result) {
            result = Vector3.zero;
            var hits = Physics.RaycastAll(AimRay(), 80f, ~0,
                QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits) {
                if (hit.collider.GetComponentInParent<Character>() != null) continue;
                if (hit.collider.GetComponentInParent<Heightmap>() == null
                    || hit.normal.y < .65f
                    || Vector3.Distance(hit.point,
                        Player.m_localPlayer.transform.position) > 60f) return false;
                result = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the mine owning the first non-character hit within 65 metres, or null, so
        /// anything standing in front of a mine hides it.
        /// </summary>
        VillagerMine AimMine() {
            var hits = Physics.RaycastAll(AimRay(), 65f, ~0,
                QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits) {
                if (hit.collider.GetComponentInParent<Character>() != null) continue;
                return hit.collider.GetComponentInParent<VillagerMine>();
            }
            return null;
        }

        /// <summary>
        /// Applies a simple order to every selected villager, then closes with a summary. An
        /// invalid group throws, and the exception ends the order through Cancel with its message.
        /// </summary>
        void ApplyCommand() {
            try {
                if (!SelectionValid())
                    throw new Exception(
                        "A selected villager is unavailable. Select the group again.");
                int count = selection.Count;
                int inventoryItems = 0;
                // The collect order toggles as a group: if every villager already collects, all
                // stop, and otherwise all start. Example: two of three collecting means all three
                // start.
                var enableCollecting = !selection.TrueForAll(villager => villager.collect);
                foreach (var currentVillager in selection) {
                    selected = currentVillager;
                if (command == "follow" || command == "carry") selected.SetMode(command);
                else if (command == "place") selected.SetMode("guard");
                else if (command == "collect") selected.collect = enableCollecting;
                else if (command == "status") {
                    // The status order totals item counts for the summary, and each villager's
                    // full state goes to the log.
                    inventoryItems += selected.Human.GetInventory().GetAllItems().Count;
                    Plugin.Instance.Log("Menu inspect " + selected.State());
                } else if (command == "unload") {
                    // Works on a copy of the item list while items are removed from the inventory.
                    // Equipped items and items that VillagerInventory reports as locked stay;
                    // everything else is dropped 1 metre above the local player.
                    var inventory = selected.Human.GetInventory();
                    var items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
                    foreach (var item in items) {
                        if (item.m_equipped || VillagerInventory.IsLocked(inventory, item))
                            continue;
                        ItemDrop.DropItem(item, item.m_stack,
                            Player.m_localPlayer.transform.position + Vector3.up,
                            Quaternion.identity);
                        inventory.RemoveItem(item);
                    }
                }
                    Plugin.Instance.Log("Menu command=" + command + " " + selected.State());
                }
                // The summary shows the group size, with the item total for status and enabled or
                // disabled for collect.
                Done(command == "status" ? count
                    + " villagers selected · " + inventoryItems
                    + " inventory items\nIndividual details recorded in the log."
                    : command == "collect"
                    ? "Item collection " + (enableCollecting ? "enabled" : "disabled")
                        + " for " + count + " villagers."
                    : Label(command) + " assigned to " + count + " villagers.");
            } catch (Exception error) { Cancel(error.Message); }
        }

        /// <summary>
        /// Unlisted keys, including status, fall through to Inspect villager.
        /// </summary>
        static string Label(string value) {
            if (value == "class") return "Class orders";
            if (value == "animal") return "Tend animals";
            if (value == "defend") return "Defend";
            if (value == "haul") return "Haul items";
            if (value == "farm") return "Farm crops";
            if (value == "mine") return "Mine ore";
            if (value == "follow") return "Follow me";
            if (value == "carry") return "Carry villager";
            if (value == "place") return "Place villager";
            if (value == "collect") return "Toggle item collection";
            if (value == "unload") return "Unload items";
            return "Inspect villager";
        }

        /// <summary>
        /// Needs EnsureUI to have run, because several panel fields are used without null checks.
        /// It sets stage and stageFrame before the lines that read Choosing, so they see the new
        /// stage.
        /// </summary>
        void SetStage(Stage next) {
            // Entering Paint resets the grid so the next ground aim chooses a fresh floor
            // alignment.
            if (next == Stage.Paint) {
                gridReady=false;gridOrigin=Vector3.zero;gridYaw=0f;
            }
            stage = next;
            stageFrame = Time.frameCount;
            panel.SetActive(next == Stage.Menu);
            if (classPanel != null) classPanel.SetActive(next == Stage.ClassMenu);
            anchorPanel.SetActive(next == Stage.AnchorMenu);
            minePanel.SetActive(next == Stage.MineMenu);
            if (hutPanel != null) hutPanel.SetActive(next == Stage.HutMenu);
            tribePanel.SetActive(next == Stage.TribeMenu);
            // Opening the tribe panel forces an immediate rebuild instead of waiting for the
            // one-second throttle.
            if (next == Stage.TribeMenu) { nextTribeRefresh = 0f; RefreshTribe(); }
            // The hint box shows only in aiming stages; panel stages free the cursor, and aiming
            // stages lock and hide it for crosshair use.
            hintBox.SetActive(next != Stage.Closed && !Choosing);
            if (Choosing) ReleaseMenuCursor();
            else {
                ZCursor.LockState = CursorLockMode.Locked;
                ZCursor.Hide();
            }
            Plugin.Instance.Log("Menu stage=" + next + " command=" + command);
        }

        /// <summary>
        /// Resets every piece of menu state and hides all UI. Null checks let it run before the UI
        /// exists, as it does from OnDestroy or when Update closes an unopened menu.
        /// </summary>
        void Close() {
            releaseBlockUntil = Time.unscaledTime + .2f;
            stage = Stage.Closed;
            drawing = false;
            points.Clear();
            selected = aimed = null;
            selection.Clear();
            // Each highlight clears its appearance before its component is destroyed, so no tint
            // is left on the villager.
            foreach (var highlight in selectionHighlights.Values)
                if (highlight != null) { highlight.ClearAppearance(); Destroy(highlight); }
            selectionHighlights.Clear();
            foreach (var ring in selectionRings.Values)
                if (ring != null) Destroy(ring.gameObject);
            selectionRings.Clear();
            if (panel != null) panel.SetActive(false);
            if (classPanel != null) classPanel.SetActive(false);
            if (anchorPanel != null) anchorPanel.SetActive(false);
            if (minePanel != null) minePanel.SetActive(false);
            if (tribePanel != null) tribePanel.SetActive(false);
            if (hutPanel != null) hutPanel.SetActive(false);
            currentHut = null;
            hutSelection.Clear();
            currentMine = null;
            currentAnchor = null;
            if (hintBox != null) hintBox.SetActive(false);
            if (routeLine != null) routeLine.positionCount = 0;
            if (targetLine != null) targetLine.positionCount = 0;
            if (paintPreview != null) paintPreview.SetActive(false);
            if (paintMesh!=null) { Destroy(paintMesh); paintMesh=null; }
            // The cursor is locked again only when the player exists and no other game window is
            // open, so closing because the inventory opened leaves the cursor to that window.
            if (Player.m_localPlayer != null && !OtherUI()) {
                ZCursor.LockState = CursorLockMode.Locked;
                ZCursor.Hide();
            }
        }

        /// <summary>
        /// Close runs first because it hides hintBox; the result hint is then shown and kept for
        /// five seconds by Update.
        /// </summary>
        void Done(string value) {
            Close();
            SetHint(value);
            messageUntil = Time.unscaledTime + 5f;
            Plugin.Instance.Log("Menu result=" + value);
        }

        /// <summary>
        /// Identical to Done; failures and successes both close the menu and show the message for
        /// five seconds.
        /// </summary>
        void Cancel(string value) { Done(value); }

        /// <summary>
        /// Showing a hint also makes the hint box visible, even from a stage that had hidden it.
        /// </summary>
        void SetHint(string value) {
            message = value;
            if (hint != null) { hint.text = value; hintBox.SetActive(true); }
        }

        /// <summary>
        /// Draws a 0.8-metre circle 0.12 metres above the villager. With 33 points stepping pi/16,
        /// the last point lands at 2 pi on top of the first and closes the ring.
        /// </summary>
        void ShowTarget(Villager v) {
            if (v == null) targetLine.positionCount = 0;
            else {
                targetLine.positionCount = 33;
                for (int i = 0; i < 33; i++) {
                    float a = i * Mathf.PI / 16f;
                    targetLine.SetPosition(i, v.transform.position
                        + new Vector3(Mathf.Cos(a), .12f, Mathf.Sin(a)) * .8f);
                }
            }
        }

        /// <summary>
        /// An empty selection is invalid; otherwise each villager must exist, be alive, have a
        /// network view it owns, and report CanControl.
        /// </summary>
        bool SelectionValid() {
            return selection.Count > 0 && selection.TrueForAll(v =>
                v != null && !v.Human.IsDead() && v.View != null
                && v.View.IsOwner() && v.CanControl);
        }

        /// <summary>
        /// Works in three passes: drop highlights for villagers no longer selected, blank every
        /// ring, then redraw a 0.95-metre ring and ensure a highlight for each selected villager.
        /// </summary>
        void ShowSelection() {
            var invalid=new List<Villager>();
            foreach (var pair in selectionHighlights)
                if (pair.Key == null || !selection.Contains(pair.Key)) {
                    if (pair.Value!=null) { pair.Value.ClearAppearance(); Destroy(pair.Value); }
                    invalid.Add(pair.Key);
                }
            foreach (var villager in invalid) selectionHighlights.Remove(villager);
            // Rings of deselected villagers stay allocated but empty until Close destroys them.
            foreach (var pair in selectionRings)
                if (pair.Value != null) pair.Value.positionCount = 0;
            foreach (var villager in selection) {
                if (!selectionHighlights.ContainsKey(villager))
                    selectionHighlights.Add(villager,
                        villager.gameObject.AddComponent<VillagerSelectionHighlight>());
                LineRenderer ring;
                if (!selectionRings.TryGetValue(villager, out ring)) {
                    ring = Line("SelectedVillager", new Color(1f, .76f, .2f));
                    selectionRings.Add(villager, ring);
                }
                ring.positionCount = 33;
                for (int i=0;i<33;i++) {
                    float a=i*Mathf.PI/16f;
                    ring.SetPosition(i,villager.transform.position+new Vector3(
                        Mathf.Cos(a)*.95f,.15f,Mathf.Sin(a)*.95f));
                }
            }
        }

        /// <summary>
        /// While drawing with at least two points, shows the route as a polyline. Otherwise it
        /// shows a 0.6-metre circle at the aimed ground, or nothing when no ground is aimed.
        /// </summary>
        void PreviewGround() {
            if (drawing && points.Count > 1) {
                routeLine.positionCount = points.Count;
                for (int i = 0; i < points.Count; i++)
                    routeLine.SetPosition(i, points[i] + Vector3.up * .12f);
                return;
            }
            if (hasGround) {
                routeLine.positionCount = 33;
                for (int i = 0; i < 33; i++) {
                    float a = i * Mathf.PI / 16f;
                    routeLine.SetPosition(i, ground + new Vector3(
                        Mathf.Cos(a) * .6f, .12f, Mathf.Sin(a) * .6f));
                }
            } else routeLine.positionCount = 0;
        }

        /// <summary>
        /// Builds the whole UI once; later calls return at once. Font and sprites come from the
        /// game's inventory window when it exists, and the UI falls back to the default font and
        /// plain colours when it does not.
        /// </summary>
        void EnsureUI() {
            if (uiRoot != null) return;
            if (InventoryGui.instance != null) {
                foreach (var text
                    in InventoryGui.instance.GetComponentsInChildren<TextMeshProUGUI>(true))
                    if (text.font != null) { nativeFont = text.font; break; }
                var root=InventoryGui.instance.m_inventoryRoot
                    .GetComponent<Image>();
                if (root!=null) panelSprite=root.sprite;
                // If the inventory root has no sprite, uses the first sliced image wider than 200
                // units found under it.
                if (panelSprite==null)
                    foreach (var candidate
                        in InventoryGui.instance.m_inventoryRoot
                        .GetComponentsInChildren<Image>(true))
                        if (candidate.sprite != null && candidate.type == Image.Type.Sliced
                            && candidate.rectTransform.rect.width > 200f) {
                            panelSprite = candidate.sprite;
                            break;
                        }
                foreach (var button
                    in InventoryGui.instance.GetComponentsInChildren<Button>(true)) {
                    var image = button.targetGraphic as Image;
                    if (image != null && image.sprite != null) {
                        buttonSprite = image.sprite;
                        break;
                    }
                }
            }
            // An overlay canvas with sorting order 100 scales from 1920 by 1080, weighting width
            // and height equally, so the layout below keeps its proportions at other resolutions.
            uiRoot = new GameObject("VC_CommandMenu", typeof(RectTransform),
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            uiRoot.transform.SetParent(transform, false);
            var canvas = uiRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            var scaler = uiRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = .5f;
            panel = Box("CommandPanel", uiRoot.transform, new Vector2(520f, 560f),
                Vector2.zero, panelSprite);
            Text("Title", panel.transform, "Villager commands", new Vector2(470f, 60f),
                new Vector2(0f, 225f), 32f, new Color(1f, .76f, .28f));
            MenuButton(panel.transform, "Tribe", new Vector2(175f, 40f),
                new Vector2(165f, 265f), () => SetStage(Stage.TribeMenu));
            Text("Subtitle", panel.transform,
                "Set classes in inventory · E confirms selection",
                new Vector2(470f, 55f), new Vector2(0f, 175f), 20f, Color.white);
            // Rows are placed 49 units apart starting at y 110.
            string[] choices = { "class", "follow", "carry", "place", "unload", "status" };
            for (int i = 0; i < choices.Length; i++) {
                string choice = choices[i];
                var entry = Box("Command_" + choice, panel.transform,
                    new Vector2(440f, 42f), new Vector2(0f, 110f - i * 49f),
                    buttonSprite);
                var button = entry.AddComponent<Button>();
                button.targetGraphic = entry.GetComponent<Image>();
                StyleButton(button);
                Text("Label", entry.transform, Label(choice), new Vector2(410f, 42f),
                    Vector2.zero, 23f, new Color(1f, .78f, .3f));
                // Each listener captures its own choice from the loop, clears any previous group
                // and starts villager picking for that command.
                button.onClick.AddListener(() => {
                    selection.Clear(); command = choice;
                    SetStage(Stage.SelectVillager);
                });
            }
            Text("Footer", panel.transform, "[. / >] Close    [Esc] Cancel",
                new Vector2(470f, 45f), new Vector2(0f, -225f), 19f, Color.white);

            hintBox = Box("CommandHint", uiRoot.transform, new Vector2(790f, 115f),
                new Vector2(0f, -365f), panelSprite);
            // The hint box ignores raycasts, so it does not catch clicks meant for other UI.
            hintBox.GetComponent<Image>().raycastTarget = false;
            hint = Text("Hint", hintBox.transform, "", new Vector2(755f, 100f),
                Vector2.zero, 22f, Color.white);
            routeLine = Line("PatrolPreview", new Color(1f, .76f, .2f));
            targetLine = Line("VillagerSelection", new Color(.4f, 1f, .6f));
            paintPreview=new GameObject("HaulingAreaPreview",typeof(MeshFilter),
                typeof(MeshRenderer));
            paintPreview.transform.SetParent(transform,false);
            paintMaterial=new Material(Shader.Find("Sprites/Default"));
            paintMaterial.color=new Color(.3f,.9f,.5f,.2f);
            paintPreview.GetComponent<MeshRenderer>().sharedMaterial=paintMaterial;
            paintPreview.SetActive(false);
            anchorPanel = Box("SummonAnchorPanel", uiRoot.transform,
                new Vector2(520f, 330f), Vector2.zero, panelSprite);
            Text("AnchorTitle", anchorPanel.transform, "Summon Anchor",
                new Vector2(460f, 60f), new Vector2(0f, 115f), 32f,
                new Color(1f, .76f, .28f));
            anchorStatus = Text("AnchorStatus", anchorPanel.transform, "",
                new Vector2(460f, 85f), new Vector2(0f, 40f), 22f, Color.white);
            var summon = Box("SummonVillager", anchorPanel.transform,
                new Vector2(400f, 52f), new Vector2(0f, -45f), buttonSprite);
            summonButton = summon.AddComponent<Button>();
            summonButton.targetGraphic = summon.GetComponent<Image>();
            StyleButton(summonButton);
            Text("SummonLabel", summon.transform, "Summon villager",
                new Vector2(370f, 46f), Vector2.zero, 25f,
                new Color(1f, .78f, .3f));
            // The summon result text is kept in anchorFeedback and shown under the status by
            // Update on the next frame.
            summonButton.onClick.AddListener(() => {
                if (currentAnchor == null) return;
                string message;
                currentAnchor.TrySummon(out message);
                anchorFeedback = message;
            });
            Text("AnchorFooter", anchorPanel.transform,
                "[Esc / .] Close", new Vector2(460f, 42f), new Vector2(0f, -120f),
                19f, Color.white);
            anchorPanel.SetActive(false);
            minePanel = Box("MinePanel", uiRoot.transform, new Vector2(560f, 660f),
                Vector2.zero, panelSprite);
            Text("MineTitle", minePanel.transform, "Village Mine", new Vector2(500f, 55f),
                new Vector2(0f, 285f), 32f, new Color(1f, .76f, .28f));
            mineStatus = Text("MineStatus", minePanel.transform, "",
                new Vector2(510f, 115f), new Vector2(0f, 190f), 21f, Color.white);
            Text("OreHint", minePanel.transform,
                "Choose ore · obtain it yourself to unlock",
                new Vector2(510f, 38f), new Vector2(0f, 106f), 20f, Color.white);
            for (int i = 0; i < MineRules.Ores.Length; i++) {
                var ore = MineRules.Ores[i];
                var entry = Box("MineOre_" + ore, minePanel.transform,
                    new Vector2(440f, 44f), new Vector2(0f, 57f - i * 51f), buttonSprite);
                var option = entry.AddComponent<Button>();
                option.targetGraphic = entry.GetComponent<Image>();
                StyleButton(option);
                oreButtons.Add(option);
                Text("OreLabel", entry.transform, MineRules.Names[i],
                    new Vector2(410f, 40f), Vector2.zero, 23f, new Color(1f, .78f, .3f));
                // Each listener captures its own ore; the reply is stored for Update to show under
                // the mine status.
                option.onClick.AddListener(() => {
                    if (currentMine == null) return;
                    string message;
                    currentMine.SelectOre(Player.m_localPlayer, ore, out message);
                    mineFeedback = message;
                });
            }
            var output = Box("MineOutput", minePanel.transform, new Vector2(440f, 46f),
                new Vector2(0f, -215f), buttonSprite);
            var outputButton = output.AddComponent<Button>();
            outputButton.targetGraphic = output.GetComponent<Image>();
            StyleButton(outputButton);
            Text("OutputLabel", output.transform, "Open ore inventory",
                new Vector2(410f, 42f), Vector2.zero, 23f, new Color(1f, .78f, .3f));
            // The mine is kept in a local before Close clears currentMine, so Collect still
            // reaches it.
            outputButton.onClick.AddListener(() => {
                var mine = currentMine;
                Close();
                if (mine != null) mine.Collect(Player.m_localPlayer);
            });
            Text("MineFooter", minePanel.transform,
                "[Esc / .] Close · Ore changes reset progress", new Vector2(510f, 40f),
                new Vector2(0f, -287f), 19f, Color.white);
            BuildTribePanel();
            BuildHutPanel();
            minePanel.SetActive(false);
            panel.SetActive(false);
            hintBox.SetActive(false);
        }

        /// <summary>
        /// Every button built this way gets a label inset by 12 by 4 units and is restyled by
        /// StyleButton, which replaces the sprite Box gave it.
        /// </summary>
        UnityEngine.UI.Button MenuButton(Transform parent, string label, Vector2 size,
            Vector2 position, UnityEngine.Events.UnityAction action) {
            var entry = Box("TribeButton", parent, size, position, buttonSprite);
            var button = entry.AddComponent<Button>();
            button.targetGraphic = entry.GetComponent<Image>();
            StyleButton(button);
            Text("Label", entry.transform, label, size - new Vector2(12f, 4f),
                Vector2.zero, 20f, new Color(1f, .78f, .3f));
            button.onClick.AddListener(action);
            return button;
        }

        void BuildTribePanel() {
            tribePanel = Box("TribePanel", uiRoot.transform, new Vector2(680f, 720f),
                Vector2.zero, panelSprite);
            Text("TribeTitle", tribePanel.transform, "Tribe", new Vector2(400f, 50f),
                new Vector2(0f, 310f), 32f, new Color(1f, .76f, .28f));
            MenuButton(tribePanel.transform, "Commands", new Vector2(170f, 40f),
                new Vector2(-230f, 345f), () => SetStage(Stage.Menu));
            tribeStatus = Text("TribeStatus", tribePanel.transform, "",
                new Vector2(610f, 120f), new Vector2(0f, 225f), 20f, Color.white);
            tribeStatus.richText = false;
            // A null sprite gives the input box the dark fill colour from Box.
            var inputBox = Box("TribeName", tribePanel.transform,
                new Vector2(370f, 44f), new Vector2(-100f, 130f), null);
            var content = Text("Input", inputBox.transform, "", new Vector2(340f, 38f),
                Vector2.zero, 22f, Color.white);
            var placeholder = Text("Placeholder", inputBox.transform, "New tribe name",
                new Vector2(340f, 38f), Vector2.zero, 22f, Color.gray);
            content.richText = false;
            tribeName = inputBox.AddComponent<TMP_InputField>();
            tribeName.textViewport = inputBox.GetComponent<RectTransform>();
            tribeName.textComponent = content;
            tribeName.placeholder = placeholder;
            // The tribe name is limited to 32 characters, and richText is turned off on its text
            // so player input shows as typed.
            tribeName.characterLimit = 32;
            tribeCreate = MenuButton(tribePanel.transform, "Create", new Vector2(145f, 44f),
                new Vector2(185f, 130f), () => {
                    Tribes.Send("create", tribeName.text);
                    nextTribeRefresh = 0f;
                });
            tribeRows = new GameObject("TribeRows", typeof(RectTransform));
            tribeRows.transform.SetParent(tribePanel.transform, false);
            MenuButton(tribePanel.transform, "Previous", new Vector2(140f, 42f),
                new Vector2(-220f, -280f), () => { tribePage = Math.Max(0, tribePage - 1); nextTribeRefresh = 0f; });
            MenuButton(tribePanel.transform, "Next", new Vector2(140f, 42f),
                new Vector2(-65f, -280f), () => { tribePage++; nextTribeRefresh = 0f; });
            tribeLeave = MenuButton(tribePanel.transform, "Leave tribe", new Vector2(200f, 42f),
                new Vector2(195f, -280f), () => {
                    Tribes.Send("leave");
                    nextTribeRefresh = 0f;
                });
            Text("TribeFooter", tribePanel.transform,
                "Invitations require acceptance · [Esc / .] Close",
                new Vector2(630f, 40f), new Vector2(0f, -325f), 18f, Color.white);
            tribePanel.SetActive(false);
        }

        /// <summary>
        /// Rebuilds at most once a second unless a button sets nextTribeRefresh to 0. Rows are
        /// invitations when the player has no tribe, or members plus invitable online players when
        /// the player leads one.
        /// </summary>
        void RefreshTribe() {
            if (Time.unscaledTime < nextTribeRefresh || Player.m_localPlayer == null) return;
            nextTribeRefresh=Time.unscaledTime+1f;
            long id = Player.m_localPlayer.GetPlayerID();
            var tribe = Tribes.Of(id);
            // Creating is possible only without a tribe, and leaving only with one.
            tribeName.interactable = tribe == null;
            tribeCreate.interactable = tribe == null;
            tribeLeave.interactable = tribe != null;
            string description = tribe == null
                ? "You are not in a tribe. Create one or accept an invitation."
                : tribe.name + " · " + tribe.members.Count + " members\n"
                    + (tribe.leader == id ? "You are the leader" : "Tribe member")
                    + " · Villager commands and inventories shared";
            tribeStatus.text = description + "\n" + Tribes.Feedback;
            var actions = new List<UnityEngine.Events.UnityAction>();
            var labels = new List<string>();
            // Each pending invitation for this player adds two rows, accept and decline, each
            // capturing its own tribe id.
            if (tribe == null) foreach (var candidate in Tribes.State.tribes)
                if (candidate.invites.Contains(id)) {
                    string tribeId = candidate.id;
                    labels.Add("Accept invitation: " + candidate.name);
                    actions.Add(() => {
                        Tribes.Send("accept", tribeId);
                        nextTribeRefresh = 0f;
                    });
                    labels.Add("Decline: " + candidate.name);
                    actions.Add(() => {
                        Tribes.Send("decline", tribeId);
                        nextTribeRefresh = 0f;
                    });
                }
            // Member rows get a null action, which later makes them disabled labels.
            if (tribe != null) foreach (var member in tribe.members) {
                labels.Add(member.name + (member.id == tribe.leader
                    ? " · Leader" : " · Member"));
                actions.Add(null);
            }
            // Only the leader sees online players who are in no tribe; players already invited
            // show as pending and cannot be clicked again.
            if (tribe != null && tribe.leader == id) foreach (var candidate in Tribes.Online())
                if (candidate.id != id && Tribes.Of(candidate.id) == null) {
                    long target = candidate.id;
                    labels.Add((tribe.invites.Contains(target)
                        ? "Invite pending: " : "Invite: ") + candidate.name);
                    actions.Add(tribe.invites.Contains(target) ? null
                        : () => {
                            Tribes.Send("invite", "", target);
                            nextTribeRefresh = 0f;
                        });
                }
            // Example: 13 rows give (13-1)/6 = 2, so pages 0 to 2; zero rows give page 0.
            tribePage = Mathf.Clamp(tribePage, 0, Math.Max(0, (labels.Count - 1) / 6));
            var signature = tribePage + ":" + string.Join("\n", labels.ToArray());
            if (signature == tribeSignature) return;
            tribeSignature = signature;
            // Rows are hidden at once because Destroy takes effect only later in the frame, which
            // would otherwise let old and new rows overlap for that frame.
            foreach (Transform row in tribeRows.transform) {
                row.gameObject.SetActive(false);
                Destroy(row.gameObject);
            }
            int rendered = 0, first = tribePage * 6;
            for (int i = first; i < labels.Count && rendered < 6; i++, rendered++) {
                var row = MenuButton(tribeRows.transform, labels[i], new Vector2(600f, 42f),
                    new Vector2(0f, 60f - rendered * 49f), actions[i] ?? (() => {}));
                // Row labels contain player and tribe names, so rich text is turned off and tags
                // show as plain text.
                row.GetComponentInChildren<TextMeshProUGUI>().richText = false;
                row.interactable = actions[i] != null;
            }
        }

        /// <summary>
        /// Creates a centre-anchored image panel. The named top-level panels always get a dark
        /// brown fill; other boxes show their sprite in white, or the dark fill when they have no
        /// sprite.
        /// </summary>
        GameObject Box(string name, Transform parent, Vector2 size, Vector2 position,
            Sprite sprite) {
            var box = new GameObject(name, typeof(RectTransform), typeof(Image));
            box.transform.SetParent(parent, false);
            var rect = box.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            var image = box.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            bool custom = name == "CommandPanel" || name == "CommandHint"
                || name == "SummonAnchorPanel" || name == "MinePanel"
                || name == "TribePanel" || name == "GathererHutPanel";
            image.color = !custom && sprite != null
                ? Color.white
                : new Color(.23f, .16f, .1f, .97f);
            return box;
        }

        /// <summary>
        /// Removes any sprite and tints a plain white image through the button's colour transition,
        /// with dark brown states and a 2-unit amber outline.
        /// </summary>
        internal static void StyleButton(Button button) {
            var image=(Image)button.targetGraphic;
            image.sprite=null;
            image.type=Image.Type.Simple;
            image.color=Color.white;
            button.transition=Selectable.Transition.ColorTint;
            var colors=button.colors;
            colors.normalColor=new Color(.18f,.12f,.07f,1f);
            colors.highlightedColor=new Color(.32f,.23f,.12f,1f);
            colors.selectedColor=colors.highlightedColor;
            colors.pressedColor=new Color(.10f,.07f,.04f,1f);
            colors.disabledColor=new Color(.14f,.12f,.10f,1f);
            colors.colorMultiplier=1f;
            colors.fadeDuration=.08f;
            button.colors=colors;
            var outline=image.gameObject.AddComponent<Outline>();
            outline.effectColor=new Color(.65f,.45f,.16f,1f);
            outline.effectDistance=new Vector2(2f,-2f);
        }

        /// <summary>
        /// Creates a centred label that ignores raycasts, using the font borrowed from the
        /// inventory window when EnsureUI found one.
        /// </summary>
        TextMeshProUGUI Text(
            string name,
            Transform parent,
            string value,
            Vector2 size,
            Vector2 position,
            float fontSize,
            Color color)
        {
            var entry = new GameObject(
                name,
                typeof(RectTransform),
                typeof(TextMeshProUGUI)
            );

            entry.transform.SetParent(parent, false);

            var rect = entry.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(.5f, .5f);
            rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;

            var text = entry.GetComponent<TextMeshProUGUI>();

            if (nativeFont != null) text.font = nativeFont;

            text.text = value;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;

            return text;
        }

        /// <summary>
        /// Creates a world-space line renderer child with no points yet; every line shares one
        /// material, created the first time it is needed.
        /// </summary>
        LineRenderer Line(string name, Color color) {
            var entry = new GameObject(name);
            entry.transform.SetParent(transform, false);
            var line = entry.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 0;
            line.startWidth = line.endWidth = .075f;
            if (lineMaterial == null) lineMaterial = new Material(Shader.Find("Sprites/Default"));
            line.sharedMaterial = lineMaterial;
            line.startColor = line.endColor = color;
            return line;
        }

        /// <summary>
        /// Closes first so highlights, rings and meshes are cleaned up, then removes this
        /// instance's Harmony patches and materials.
        /// </summary>
        void OnDestroy() {
            Close();
            if (patches != null) patches.UnpatchAll(patches.Id);
            if (lineMaterial != null) Destroy(lineMaterial);
            if (paintMaterial != null) Destroy(paintMaterial);
            Instance = null;
        }

        /// <summary>
        /// Opens the hut panel under the same conditions as OpenMine, clearing any earlier worker
        /// picks and starting on page 0 with a forced refresh.
        /// </summary>
        internal void OpenHut(GathererHutJob hut) {
            if (hut == null || Active || OtherUI()) return;
            EnsureUI(); currentHut=hut;hutSelection.Clear();
            hutFeedback="";hutPage=0;nextHutRefresh=0f;SetStage(Stage.HutMenu);
            RefreshHut();
        }

        /// <summary>
        /// Builds the hut panel: mode buttons, a sample picker, four worker rows with paging, and
        /// assign, release and output buttons. Every reply is stored in hutFeedback for RefreshHut
        /// to show.
        /// </summary>
        void BuildHutPanel() {
            hutPanel=Box("GathererHutPanel",uiRoot.transform,new Vector2(720,780),
                Vector2.zero,panelSprite);
            Text("HutTitle",hutPanel.transform,"Gatherer's Hut",new Vector2(640,45),
                new Vector2(0,350),30,new Color(1,.76f,.28f));
            hutStatus=Text("HutStatus",hutPanel.transform,"",new Vector2(660,145),
                new Vector2(0,250),19,Color.white);
            hutStatus.richText=false;
            // An empty mode string selects biome gathering; the sample button sends the sample
            // currently shown by the arrows.
            MenuButton(hutPanel.transform,"Biome gathering",new Vector2(260,42),
                new Vector2(-180,150),()=>{string m;currentHut.SelectMode(Player.m_localPlayer,
                    "",out m);hutFeedback=m;});
            MenuButton(hutPanel.transform,"Give 1 sample",new Vector2(260,42),
                new Vector2(180,150),()=>{string m;currentHut.SelectMode(Player.m_localPlayer,
                    GathererRules.Samples[hutSample],out m);hutFeedback=m;});
            // Wraps backwards: with five samples, index 0 becomes (0+4)%5 = 4.
            MenuButton(hutPanel.transform,"<",new Vector2(50,40),new Vector2(-295,98),
                ()=>hutSample=(hutSample+GathererRules.Samples.Length-1)%GathererRules.Samples.Length);
            MenuButton(hutPanel.transform,">",new Vector2(50,40),new Vector2(295,98),
                ()=>hutSample=(hutSample+1)%GathererRules.Samples.Length);
            hutSampleLabel=Text("Sample",hutPanel.transform,"",new Vector2(520,40),
                new Vector2(0,98),21,Color.white);
            Text("WorkersHint",hutPanel.transform,
                "Select one or two owned haulers nearby, then Assign",
                new Vector2(650,36),new Vector2(0,44),20,Color.white);
            // Each of the four row buttons captures its row number and maps it to a candidate on
            // the current page. A click toggles that hauler, allowing at most two picks.
            for(int i=0;i<4;i++){int row=i;
                var button=MenuButton(hutPanel.transform,"",new Vector2(630,40),
                    new Vector2(0,-5-i*46),()=>{int index=hutPage*4+row;
                        if(index>=hutCandidates.Count)return;
                        var c=hutCandidates[index];
                        if(hutSelection.Contains(c))hutSelection.Remove(c);
                        else if(hutSelection.Count<2)hutSelection.Add(c);
                        else hutFeedback="Select at most two haulers.";nextHutRefresh=0f;});
                hutWorkerButtons.Add(button);
                hutWorkerLabels.Add(button.GetComponentInChildren<TextMeshProUGUI>());
            }
            MenuButton(hutPanel.transform,"Previous",new Vector2(150,40),new Vector2(-170,-196),
                ()=>{hutPage=Math.Max(0,hutPage-1);nextHutRefresh=0f;});
            MenuButton(hutPanel.transform,"Next",new Vector2(150,40),new Vector2(0,-196),
                ()=>{if((hutPage+1)*4<hutCandidates.Count)hutPage++;nextHutRefresh=0f;});
            MenuButton(hutPanel.transform,"Assign",new Vector2(150,40),new Vector2(170,-196),
                ()=>{string m;currentHut.Assign(Player.m_localPlayer,
                    new List<Villager>(hutSelection),out m);hutFeedback=m;});
            // Workers are released only when Acquire succeeds; otherwise Acquire's message is
            // shown.
            MenuButton(hutPanel.transform,"Release workers",new Vector2(260,42),
                new Vector2(-180,-252),()=>{string m;
                    if(currentHut.Acquire(Player.m_localPlayer,out m)){
                        currentHut.Release();m="Workers released.";}hutFeedback=m;});
            // The hut is kept in a local before Close clears currentHut, then its output is
            // opened.
            MenuButton(hutPanel.transform,"Open output",new Vector2(260,42),
                new Vector2(180,-252),()=>{var h=currentHut;Close();h.Collect(Player.m_localPlayer);});
            Text("HutFooter",hutPanel.transform,
                "Sample is consumed once per change · 3 days of storage\n"
                + "1 hauler: half yield · 2 haulers: full yield · [Esc / .] Close",
                new Vector2(660,75),new Vector2(0,-330),18,Color.white);
            hutPanel.SetActive(false);
        }

        /// <summary>
        /// Closes beyond 4 metres from the hut. Status and sample text update every frame, while
        /// the candidate list and rows rebuild at most once a second.
        /// </summary>
        void RefreshHut() {
            if(currentHut==null||Vector3.Distance(Player.m_localPlayer.transform.position,
                currentHut.transform.position)>4f){Close();return;}
            hutStatus.text=currentHut.Status()+"\n"+hutFeedback;
            hutSampleLabel.text="Sample: "+GathererHutJob.Label(GathererRules.Samples[hutSample]);
            if(Time.unscaledTime<nextHutRefresh)return;
            nextHutRefresh=Time.unscaledTime+1f;
            // Candidates are live, controllable villagers of the haul class within 60 metres of
            // the hut.
            hutCandidates=Plugin.Instance.villagers.FindAll(v=>v!=null&&!v.Human.IsDead()
                &&v.CanControl&&VillagerClasses.Get(v)=="haul"
                &&Vector3.Distance(v.transform.position,currentHut.transform.position)<=60f);
            hutCandidates.Sort((a,b)=>string.Compare(a.Human.m_name,
                b.Human.m_name,StringComparison.Ordinal));
            // Picks that dropped out of the candidate list are removed so Assign never receives
            // them.
            hutSelection.RemoveAll(v=>!hutCandidates.Contains(v));
            // Example: five candidates give a last page of (5-1)/4 = 1, so a larger page number
            // falls back to 1.
            hutPage=Math.Min(hutPage,Math.Max(0,(hutCandidates.Count-1)/4));
            for(int i=0;i<4;i++){int index=hutPage*4+i;bool valid=index<hutCandidates.Count;
                hutWorkerButtons[i].interactable=valid;
                if(!valid){hutWorkerLabels[i].text=i==0&&hutCandidates.Count==0
                        ?"No owned haulers within 60 metres":"";continue;}
                var villager=hutCandidates[index];
                // A hauler is marked Assigned when its network object id matches either worker
                // slot of the hut.
                var assigned=currentHut.Slot(0)==villager.View.GetZDO().m_uid
                    || currentHut.Slot(1)==villager.View.GetZDO().m_uid;
                hutWorkerLabels[i].text=(hutSelection.Contains(villager)?"[Selected] ":"")
                    +villager.Human.m_name+(assigned?" · Assigned":"");
            }
        }
    }
}
