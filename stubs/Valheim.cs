// Stand-in for the game's own classes: characters with health, factions and status effects, the
// trinket slot and adrenaline, items, and (host side) the vanilla prefabs the plug-in names. One local
// game: there is no network, and the local player owns every network view.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same text gives the same hash in every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }

    private static readonly List<Character> Live = new();
    public Faction m_faction;
    public bool m_tamed;
    /// <summary>Host side: the last hit taken.</summary>
    public HitData m_lastHit;
    private float health = 100f;
    private SEMan seman;

    protected virtual void Awake()
    {
        seman = new SEMan(this);
        Live.Add(this);
    }

    protected virtual void OnDestroy() => Live.Remove(this);

    public float GetHealth() => health;
    public void SetHealth(float value) => health = value;
    public bool IsDead() => health <= 0f;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public Vector3 GetCenterPoint() => transform.position + new Vector3(0f, 1f, 0f);
    public SEMan GetSEMan() => seman;

    /// <summary>Blunt is the stand-in's only damage type.</summary>
    public void Damage(HitData hit)
    {
        m_lastHit = hit;
        health -= hit.m_damage.m_blunt;
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in Live)
            if ((character.transform.position - point).magnitude <= radius) characters.Add(character);
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_trinketItem;

    /// <summary>Host side: puts a trinket into the slot and starts its equip effect.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_trinketItem = item;
        if (item.m_shared.m_equipStatusEffect) GetSEMan().AddStatusEffect(item.m_shared.m_equipStatusEffect);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_trinketItem != item) return;
        m_trinketItem = null;
        if (item.m_shared.m_equipStatusEffect) GetSEMan().RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>Host side: the states that IsTeleporting and InCutscene answer.</summary>
    public bool m_teleporting, m_inCutscene;
    private float adrenaline;

    public override bool IsPlayer() => true;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxAdrenaline() => m_trinketItem?.m_shared.m_maxAdrenaline ?? 0f;

    /// <summary>Host side: at full adrenaline the worn trinket's effect starts, or restarts, and the total empties.</summary>
    public void AddAdrenaline(float amount)
    {
        adrenaline += amount;
        float max = GetMaxAdrenaline();
        if (max <= 0f || adrenaline < max) return;
        adrenaline = 0f;
        StatusEffect full = m_trinketItem?.m_shared.m_fullAdrenalineSE;
        if (full) GetSEMan().AddStatusEffect(full, true);
    }
}

public sealed class SEMan
{
    private readonly Character character;
    private readonly List<StatusEffect> running = new();

    public SEMan(Character character) => this.character = character;

    public List<StatusEffect> GetStatusEffects() => running;

    /// <summary>Runs a copy of the asset set up for this character, or resets the time of the one already running.</summary>
    public StatusEffect AddStatusEffect(StatusEffect asset, bool resetTime = false)
    {
        StatusEffect effect = running.Find(e => e.NameHash() == asset.NameHash());
        if (effect) {
            if (resetTime) effect.ResetTime();
            return effect;
        }
        effect = Object.Instantiate(asset);
        effect.Setup(character);
        running.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => running.RemoveAll(e => e.NameHash() == nameHash) > 0;

    /// <summary>Host side: one frame; the effects that are done afterwards are removed.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in running.ToArray()) {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) running.Remove(effect);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new();
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) => m_character = character;
    public virtual void ResetTime() => m_time = 0f;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
}

public sealed class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new();
}

public sealed class HitData
{
    public enum DamageType { Blunt, Poison }
    public enum DamageModifier { Normal, Resistant }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_blunt;
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_staggerMultiplier = 1f;
    public bool m_dodgeable, m_blockable;
    public Skills.SkillType m_skill;
    public Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

public static class Skills
{
    public enum SkillType { None }
}

public static class BaseAI
{
    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
}

public sealed class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;

    public bool IsValid() => this;
    public bool IsOwner() => true;
}

public sealed class EffectList
{
    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public sealed class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled, m_attach;
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    /// <summary>A copy gets its own item data and shared data.</summary>
    internal override Object Copy()
    {
        var copy = (ItemDrop)base.Copy();
        copy.m_itemData = m_itemData.Copy();
        return copy;
    }

    public sealed class ItemData
    {
        public enum ItemType { None, Utility, Trinket }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        internal ItemData Copy()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_shared = m_shared.Copy();
            return copy;
        }

        public sealed class SharedData
        {
            public string m_setName = "";
            public ItemType m_itemType, m_attachOverride;
            public float m_weight = 1f, m_movementModifier, m_maxAdrenaline;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public bool m_useDurability = true;
            public StatusEffect m_equipStatusEffect, m_fullAdrenalineSE, m_setStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new();
            public Sprite[] m_icons = Array.Empty<Sprite>();

            internal SharedData Copy()
            {
                var copy = (SharedData)MemberwiseClone();
                copy.m_damageModifiers = new List<HitData.DamageModPair>(m_damageModifiers);
                return copy;
            }
        }
    }
}

/// <summary>Host side: the game's vanilla prefabs that the plug-in names, and their loading.</summary>
public static class VanillaPrefabs
{
    private static readonly Dictionary<string, GameObject> Prefabs = new();

    public static GameObject Get(string name) => Prefabs.GetValueOrDefault(name);

    /// <summary>Loads the prefabs once, then raises OnVanillaPrefabsAvailable, as the game does once it has loaded.</summary>
    public static void Load()
    {
        if (Prefabs.Count == 0) Prefabs["BeltStrength"] = Belt();
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    /// <summary>A utility belt whose look is an "attach" child, beside the inactive worn copy.</summary>
    private static GameObject Belt()
    {
        var belt = new GameObject("BeltStrength");
        ItemDrop.ItemData item = belt.AddComponent<ItemDrop>().m_itemData;
        item.m_dropPrefab = belt;
        item.m_shared.m_itemType = item.m_shared.m_attachOverride = ItemDrop.ItemData.ItemType.Utility;
        item.m_shared.m_movementModifier = -0.05f;
        item.m_shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Resistant });
        var look = new GameObject("attach");
        look.transform.SetParent(belt.transform, false);
        look.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "belt" };
        look.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "belt" };
        var worn = new GameObject("attach_Belt");
        worn.transform.SetParent(belt.transform, false);
        worn.AddComponent<MeshRenderer>();
        worn.SetActive(false);
        return belt;
    }
}
