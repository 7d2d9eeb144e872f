// Stand-in for the game's day/night clock (EnvMan), map (Minimap), wards (PrivateArea),
// localization (Localization), spawn counting (SpawnSystem) and effect areas (EffectArea),
// written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Splatform;
using UnityEngine;

/// <summary>The day/night clock: the time of day follows ZNet's network time, unless the debug override is on.</summary>
public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public static EnvMan instance => s_instance;

    public long m_dayLengthSec = 1800L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    static EnvMan()
    {
        Engine.Resetting += () => s_instance = null;
    }

    private void Awake() { s_instance = this; }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

    /// <summary>0 midnight, 0.25 dawn, 0.5 noon, 0.75 dusk.</summary>
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return Mathf.Repeat(m_debugTime, 1f);
        double days = Now / Math.Max(1L, m_dayLengthSec);
        return (float)(days - Math.Floor(days));
    }

    public int GetDay() => GetDay(Now);

    public int GetDay(double time) => (int)Math.Floor(time / Math.Max(1L, m_dayLengthSec));

    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.25;

    private bool Night()
    {
        float fraction = GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }

    public static bool IsNight() => s_instance != null && s_instance.Night();

    public static bool IsDay() => s_instance == null || !s_instance.Night();

    public static bool IsDaylight() => IsDay();

    public static bool IsAfternoon() => s_instance != null && !s_instance.Night() && s_instance.GetDayFraction() > 0.5f;
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
        public override string ToString() => m_type + " '" + m_name + "' at " + m_pos;
    }

    private static Minimap s_instance;
    public static Minimap instance => s_instance;

    public MapMode m_mode = MapMode.Small;

    private List<PinData> m_pins;

    static Minimap()
    {
        Engine.Resetting += () => s_instance = null;
    }

    private void Awake()
    {
        s_instance = this;
        m_pins = new List<PinData>();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public void SetMapMode(MapMode mode) { m_mode = mode; }

    /// <summary>The Map key opens and closes the large map.</summary>
    private void Update()
    {
        if (ZInput.GetButtonDown("Map") && !Console.IsVisible()) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData closest = null;
        float best = radius;
        foreach (PinData pin in m_pins)
        {
            float d = Vector3.Distance(pin.m_pos, pos);
            if (d <= best) { best = d; closest = pin; }
        }
        if (closest == null) return false;
        m_pins.Remove(closest);
        return true;
    }

    /// <summary>The pins on the map (a copy).</summary>
    public List<PinData> GetPins() => new List<PinData>(m_pins);
}

/// <summary>A ward: building and using things inside its radius needs its owner's permission.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    static PrivateArea()
    {
        Engine.Resetting += () => s_allAreas.Clear();
    }

    private void Awake() { s_allAreas.Add(this); }

    private void OnDestroy() { s_allAreas.Remove(this); }

    private bool Allows(long playerID)
    {
        ZNetView view = GetComponent<ZNetView>();
        ZDO zdo = view == null ? null : view.GetZDO();
        if (zdo == null || !zdo.GetBool("enabled", false)) return true;
        return playerID != 0L && zdo.GetLong(ZDOVars.s_creator, 0L) == playerID;
    }

    /// <summary>
    /// The flash and wardCheck arguments are ignored, and only the creator of an enabled ward is
    /// let through. In the game, a ward also lets in the players on its permitted list and flashes
    /// when it refuses access.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in s_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled) continue;
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (!area.Allows(playerID)) return false;
        }
        return true;
    }
}

public class Localization
{
    private static Localization s_instance;

    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);
    private static readonly string[] Prefixes = { "$item_", "$enemy_", "$piece_", "$tool_", "$inventory_", "$hud_", "$menu_", "$msg_" };

    /// <summary>
    /// This is a small fixed table, whereas the game loads its words from its language files. An
    /// unlisted token gets a name built from its key instead: "$item_stone_axe" misses the table,
    /// loses its "$item_" prefix and becomes "stone axe", then "Stone axe".
    /// </summary>
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "item_copperore", "Copper ore" }, { "item_tinore", "Tin ore" }, { "item_ironscrap", "Scrap iron" },
        { "item_silverore", "Silver ore" }, { "item_flametal", "Flametal ore" }, { "item_flametalnew", "Flametal ore" },
        { "item_arrow_wood", "Wood arrow" }, { "item_bow", "Crude bow" }, { "item_bow_finewood", "Finewood bow" },
        { "item_rawmeat", "Boar meat" }, { "item_armor_rags_chest", "Rag tunic" }, { "item_armor_rags_legs", "Rag pants" },
        { "item_mushroomcommon", "Mushroom" }, { "item_mushroomyellow", "Yellow mushroom" }, { "item_mushroomblue", "Blue mushroom" },
        { "item_pickaxe_antler", "Antler pickaxe" }, { "item_shield_wood", "Wood shield" }, { "item_spear_flint", "Flint spear" },
        { "item_spear_bronze", "Bronze spear" }, { "item_sword_bronze", "Bronze sword" }, { "item_trophy_boar", "Boar trophy" },
        { "item_helmet_trollleather", "Troll leather helmet" }, { "item_cape_trollhide", "Troll hide cape" },
        { "item_armor_trollleather_chest", "Troll leather tunic" }, { "item_armor_trollleather_legs", "Troll leather pants" },
    };

    static Localization()
    {
        Engine.Resetting += () => s_instance = null;
    }

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    /// <summary>Host use: sets the text of a token (without the leading '$').</summary>
    public void AddWord(string key, string text) { m_words[key.TrimStart('$')] = text; }

    /// <summary>Replaces every $token in the text with its readable name.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        return Token.Replace(text, match => Translate(match.Value));
    }

    public string Translate(string token)
    {
        string key = token.TrimStart('$');
        if (m_words.TryGetValue(key, out string word)) return word;
        string plain = token;
        foreach (string prefix in Prefixes)
            if (plain.StartsWith(prefix, StringComparison.Ordinal)) { plain = plain.Substring(prefix.Length); break; }
        plain = plain.TrimStart('$').Replace('_', ' ');
        if (plain.Length == 0) return token;
        return char.ToUpper(plain[0], CultureInfo.InvariantCulture) + plain.Substring(1);
    }
}

public class SpawnSystem : MonoBehaviour
{
    private static readonly FieldInfo EventCreature =
        typeof(MonsterAI).GetField("m_eventCreature", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>Counts living characters made from the prefab within maxRange of center (any range if ≤ 0).</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        if (prefab == null) return 0;
        string name = prefab.name;
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead()) continue;
            if (PrefabName(character.gameObject.name) != name) continue;
            if (maxRange > 0f && Vector3.Distance(character.transform.position, center) > maxRange) continue;
            if (procreationOnly && character.GetComponent<Procreation>() == null) continue;
            if (eventCreaturesOnly && !IsEventCreature(character)) continue;
            count++;
        }
        return count;
    }

    private static bool IsEventCreature(Character character)
    {
        MonsterAI ai = character.GetComponent<MonsterAI>();
        return ai != null && EventCreature != null && EventCreature.GetValue(ai) is bool flag && flag;
    }

    private static string PrefabName(string objectName)
    {
        int clone = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? objectName.Substring(0, clone).Trim() : objectName;
    }
}

/// <summary>An area with effects (fire, heat, a player base ...), the size of its collider's bounds or m_radius.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 2f;

    static EffectArea()
    {
        Engine.Resetting += () => s_allAreas.Clear();
    }

    private void Awake() { s_allAreas.Add(this); }

    private void OnDestroy() { s_allAreas.Remove(this); }

    private bool Contains(Vector3 point, float radius)
    {
        Collider collider = GetComponent<Collider>();
        if (collider == null) return Vector3.Distance(transform.position, point) <= m_radius + radius;
        Bounds bounds = collider.bounds;
        Vector3 min = bounds.min, max = bounds.max;
        float dx = Mathf.Max(0f, Mathf.Max(min.x - point.x, point.x - max.x));
        float dy = Mathf.Max(0f, Mathf.Max(min.y - point.y, point.y - max.y));
        float dz = Mathf.Max(0f, Mathf.Max(min.z - point.z, point.z - max.z));
        return dx * dx + dy * dy + dz * dz <= radius * radius;
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
            if (area != null && area.isActiveAndEnabled && (area.m_type & type) != 0 && area.Contains(p, radius)) return area;
        return null;
    }

    public Type GetEffectType() => m_type;
}
