// Stand-in for the game's animal parts (taming, breeding, growing up, death drops), written for this project.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A wild animal fed often enough becomes tame; a tame one gets hungry again after m_fedDuration.</summary>
public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    public bool m_commandable;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();

    private const float TamingUpdateInterval = 3f;

    // Runtime state, created in Awake.
    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_startsTamed && m_character != null && m_nview.IsOwner()) m_character.SetTamed(true);
        InvokeRepeating("TamingUpdate", TamingUpdateInterval, TamingUpdateInterval);
    }

    private static double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble; }

    /// <summary>Hungry unless fed within m_fedDuration; never fed means hungry.</summary>
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        long fed = m_nview.GetZDO().GetLong("TameLastFeeding", 0L);
        if (fed == 0L) return true;
        return Now() - fed / 1000.0 > m_fedDuration;
    }

    private void ResetFeedingTimer()
    {
        m_nview.GetZDO().Set("TameLastFeeding", (long)(Now() * 1000.0) + 1L);
    }

    public float GetRemainingTime()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_tamingTime;
        return m_nview.GetZDO().GetFloat("TameTimeLeft", m_tamingTime);
    }

    public float GetTameness() { return 1f - Mathf.Clamp01(GetRemainingTime() / Mathf.Max(1f, m_tamingTime)); }

    /// <summary>A fed, calm, wild animal comes closer to tame with time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null) return;
        if (m_character.IsTamed() || IsHungry() || (m_monsterAI != null && m_monsterAI.IsAlerted())) return;
        float left = GetRemainingTime() - TamingUpdateInterval;
        m_nview.GetZDO().Set("TameTimeLeft", left);
        if (left <= 0f) Tame();
    }

    /// <summary>Eating resets the hunger clock.</summary>
    public void OnConsumedItem(ItemDrop item)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ResetFeedingTimer();
    }

    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        if (m_monsterAI != null) { m_monsterAI.SetTarget(null); m_monsterAI.SetFollowTarget(null); }
        if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 30f)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " is now tame");
    }

    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (Character character in new List<Character>(Character.GetAllCharacters()))
        {
            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable != null && Vector3.Distance(character.transform.position, point) < radius) tameable.Tame();
        }
    }

    public string GetHoverText()
    {
        if (m_character == null) return "";
        string text = m_character.GetHoverName();
        if (m_character.IsTamed())
            text += " ( Tame, " + (IsHungry() ? "Hungry" : "Happy") + " )\n[<color=yellow><b>E</b></color>] Pet";
        else
            text += " ( Wild, " + (IsHungry() ? "Hungry" : "Taming " + (int)(GetTameness() * 100f) + "%") + " )";
        return text;
    }

    public string GetHoverName() { return m_character == null ? "" : m_character.GetHoverName(); }

    /// <summary>Petting a tame animal; a commandable one follows the user or stays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_character == null || !m_character.IsTamed() || user == null) return false;
        if (m_commandable && m_monsterAI != null)
        {
            bool following = m_monsterAI.GetFollowTarget() == user.gameObject;
            m_monsterAI.SetFollowTarget(following ? null : user.gameObject);
            if (following) m_monsterAI.SetPatrolPoint(); else m_monsterAI.ResetPatrolPoint();
            user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + (following ? " stays" : " follows"));
        }
        else user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " loves you");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

/// <summary>Fed tame animals with a partner nearby collect love points, become pregnant and give birth.</summary>
public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    public GameObject m_noPartnerOffspring;
    public float m_spawnOffset = 1f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    // Runtime state, created in Awake.
    private Character m_character;
    private Tameable m_tameable;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("Procreate", UnityEngine.Random.Range(m_updateInterval * 0.5f, Mathf.Max(1f, m_updateInterval)), Mathf.Max(1f, m_updateInterval));
    }

    private static long NowMs() { return (long)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble) * 1000.0); }

    public bool IsPregnant()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong("pregnant", 0L) != 0L;
    }

    /// <summary>One breeding step: a due pregnancy gives birth, otherwise love points may start one.</summary>
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            long since = NowMs() - zdo.GetLong("pregnant", 0L);
            if (since >= (long)(m_pregnancyDuration * 1000f)) GiveBirth(zdo);
            return;
        }
        if (m_tameable != null && m_tameable.IsHungry()) return;
        string species = PrefabName(gameObject);
        // Only this species counts toward m_maxCreatures here. The game also counts the offspring
        // prefab in range, so in this stub young animals do not hold back breeding.
        if (Count(species, m_totalCheckRange, null) >= m_maxCreatures) return;
        string partner = m_seperatePartner != null ? m_seperatePartner.name : species;
        bool havePartner = Count(partner, m_partnerCheckRange, this) > 0;
        if (!havePartner && m_noPartnerOffspring == null) return;
        int love = zdo.GetInt("lovePoints", 0) + 1;
        if (love < m_requiredLovePoints) { zdo.Set("lovePoints", love); return; }
        zdo.Set("lovePoints", 0);
        if (UnityEngine.Random.value < m_pregnancyChance) return;
        zdo.Set("pregnant", System.Math.Max(1L, NowMs()));
        zdo.Set("pregnantWithPartner", havePartner);
    }

    private void GiveBirth(ZDO zdo)
    {
        bool withPartner = zdo.GetBool("pregnantWithPartner", true);
        zdo.Set("pregnant", 0L);
        GameObject prefab = withPartner || m_noPartnerOffspring == null ? m_offspring : m_noPartnerOffspring;
        if (prefab == null) return;
        Vector3 position = transform.position - transform.forward * m_spawnOffset;
        GameObject born = Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character child = born.GetComponent<Character>();
        if (child != null) child.SetTamed(true);
    }

    /// <summary>Tame or wild living characters of a prefab within a range (except one).</summary>
    private int Count(string prefabName, float range, Procreation except)
    {
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead() || PrefabName(character.gameObject) != prefabName) continue;
            if (except != null && character.gameObject == except.gameObject) continue;
            if (Vector3.Distance(character.transform.position, transform.position) <= range) count++;
        }
        return count;
    }

    private static string PrefabName(GameObject go) { return go.name.Replace("(Clone)", "").Trim(); }
}

/// <summary>A young animal replaced by its grown form after m_growTime.</summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;

    // Runtime state, created in Awake.
    private BaseAI m_baseAI;
    private ZNetView m_nview;

    private void Awake()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Start()
    {
        InvokeRepeating("GrowUpdate", UnityEngine.Random.Range(5f, 10f), 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null) return;
        double age = m_baseAI != null ? m_baseAI.GetTimeSinceSpawned().TotalSeconds : 0.0;
        if (age <= m_growTime) return;
        Character young = GetComponent<Character>();
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (adult != null && young != null && m_inheritTame && young.IsTamed()) adult.SetTamed(true);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>What a character leaves behind when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;

    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) { m_dropsEnabled = enabled; }

    /// <summary>Spawns each drop that passes its chance, one object per unit, around the body.</summary>
    public void OnDeath()
    {
        if (!m_dropsEnabled || m_drops == null) return;
        Character character = GetComponent<Character>();
        Vector3 center = (character != null ? character.GetCenterPoint() : transform.position) + m_spawnOffset;
        foreach (Drop drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            // This stub ignores m_onePerPlayer and m_levelMultiplier. In the game, the amount is
            // set by the number of players for m_onePerPlayer and raised with the character's
            // level for m_levelMultiplier.
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Mathf.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            for (int i = 0; i < amount; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f;
                Instantiate(drop.m_prefab, center + new Vector3(offset.x, 0f, offset.y), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
        }
    }
}
