// Stand-in for the game Valheim's input layer and camera (ZInput, ZCursor, GameCamera), written
// for this project. Buttons map to fixed keys of the engine stand-in's scriptable Input.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each button name reads one fixed key from Input through the table, and gamepad, scroll-wheel and
/// stick queries always report nothing. The game's ZInput instead follows the player's rebindable
/// controls and reads gamepads and the mouse wheel. Because m_distance starts at zero, the camera
/// sits at the eye rather than behind the player as the game's third-person camera does.
/// </summary>
public class ZInput
{
    public static ZInput instance;

    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse1 },
        { "Block", KeyCode.Mouse1 },
        { "Jump", KeyCode.Space },
        { "Hide", KeyCode.R },
        { "Forward", KeyCode.W },
        { "Backward", KeyCode.S },
        { "Left", KeyCode.A },
        { "Right", KeyCode.D },
        { "Run", KeyCode.LeftShift },
        { "Crouch", KeyCode.LeftControl },
        { "Inventory", KeyCode.Tab },
        { "AltPlace", KeyCode.LeftShift },
        { "Remove", KeyCode.Mouse2 },
        { "Sit", KeyCode.X },
        { "AutoRun", KeyCode.Q },
        { "Map", KeyCode.M },
        { "Menu", KeyCode.Escape },
    };

    public static void Initialize()
    {
        if (instance == null) instance = new ZInput();
    }

    internal static void ResetStatics() => instance = null;

    public static bool IsGamepadActive() => false;
    public static bool IsMouseActive() => true;
    public static bool IsNonClassicFunctionality() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);

    public static Vector2 pointerPosition => new Vector2(Input.mousePosition.x, Input.mousePosition.y);
    public static Vector2 mousePosition => pointerPosition;

    public static float GetMouseScrollWheel() => 0f;
    public static float GetJoyLeftStickX(bool smooth = false) => 0f;
    public static float GetJoyLeftStickY(bool smooth = true) => 0f;
    public static float GetJoyRightStickX(bool smooth = true) => 0f;
    public static float GetJoyRightStickY(bool smooth = true) => 0f;

    /// <summary>Mouse movement; the stand-in has none (views are set by the host).</summary>
    public static Vector2 GetMouseDelta() => Vector2.zero;
}

/// <summary>The game's cursor wrapper over the engine's Cursor.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool Visible => Cursor.visible;

    public static void Show() => SetVisible(true);

    public static void Hide() => SetVisible(false);

    private static void SetVisible(bool visible) => Cursor.visible = visible;
}

/// <summary>Places the main camera at the local player's eye, looking where the player looks.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;
    public float m_distance = 0f;
    public bool m_mouseCapture = true;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => UpdateMouseCapture();

    private void LateUpdate() => UpdateCamera();

    /// <summary>Frees the cursor while a window is open, else locks it for mouse look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
            || (Chat.instance != null && Chat.instance.IsChatDialogWindowVisible());
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }

    private void UpdateCamera()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude < 0.0001f) look = player.transform.forward;
        transform.position = player.GetEyePoint() - look.normalized * m_distance;
        transform.rotation = Quaternion.LookRotation(look);
    }

    /// <summary>
    /// This is always false here, whereas the game's camera returns true while its free-fly mode is
    /// on.
    /// </summary>
    public static bool InFreeFly() => false;
}
