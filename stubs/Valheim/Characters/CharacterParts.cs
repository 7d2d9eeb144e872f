// Stand-in for the game's small character parts (status effects, skills, animation sync, visible equipment, static targets), written for this project.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Status effects of a character; this stand-in has none, so armour is unchanged.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public void ApplyArmorMods(ref float armor) { }
    public void ModifySpeed(float baseSpeed, ref float speed) { }
    public bool HaveStatusEffect(int nameHash) { return false; }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic,
        Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Ride, All
    }
}

/// <summary>Animation parameters of a character, kept as values (no animation runs).</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private Dictionary<string, bool> m_bools;
    private Dictionary<string, float> m_floats;
    private string m_lastTrigger = "";

    private void Awake()
    {
        m_bools = new Dictionary<string, bool>();
        m_floats = new Dictionary<string, float>();
    }

    public void SetBool(string name, bool value) { if (m_bools == null) Awake(); m_bools[name] = value; }
    public bool GetBool(string name) { bool value; return m_bools != null && m_bools.TryGetValue(name, out value) && value; }
    public void SetFloat(string name, float value) { if (m_floats == null) Awake(); m_floats[name] = value; }
    public float GetFloat(string name) { float value; return m_floats != null && m_floats.TryGetValue(name, out value) ? value : 0f; }
    public void SetTrigger(string name) { m_lastTrigger = name; }
    public string GetLastTrigger() { return m_lastTrigger; }
}

/// <summary>Visible equipment of a character (no models are shown).</summary>
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Player m_playerComponent;
}

/// <summary>Receiver of animation events of a character's model.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
}

/// <summary>A building or object monsters may attack.</summary>
public class StaticTarget : MonoBehaviour
{
}

