// Stand-in for Jotunn, the modding library: the managers that keep what a plug-in registers, the
// entities and configs it registers them with, and the vanilla-prefabs event.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) => (EnforceModOnClients, EnforceSameVersion) = (enforceMod, enforceVersion);
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        public readonly List<CustomPrefab> Prefabs = new();

        /// <summary>
        /// In this stub the event fires only when VanillaPrefabs.Load calls this, once per call;
        /// Jotunn raises it itself when the game's prefabs have loaded.
        /// </summary>
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateEmptyPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Collider>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<MeshFilter>();
            return prefab;
        }

        /// <summary>False when a prefab of that name is already there.</summary>
        public bool AddPrefab(CustomPrefab prefab)
        {
            if (Prefabs.Exists(p => p.Prefab.name == prefab.Prefab.name)) return false;
            Prefabs.Add(prefab);
            return true;
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        public readonly List<CustomStatusEffect> StatusEffects = new();
        public readonly List<CustomItem> Items = new();

        /// <summary>False when an effect of that name is already there.</summary>
        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            if (StatusEffects.Exists(e => e.StatusEffect.name == effect.StatusEffect.name)) return false;
            StatusEffects.Add(effect);
            return true;
        }

        /// <summary>False when an item of that name is already there.</summary>
        public bool AddItem(CustomItem item)
        {
            if (Items.Exists(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            Items.Add(item);
            return true;
        }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPrefab
    {
        public CustomPrefab(GameObject prefab) => Prefab = prefab;
        public GameObject Prefab { get; }
    }

    public sealed class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect) => StatusEffect = statusEffect;
        public StatusEffect StatusEffect { get; }
    }

    public sealed class CustomItem
    {
        /// <summary>A copy of the vanilla prefab named basePrefabName, under the new name.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject vanilla = VanillaPrefabs.Get(basePrefabName) ?? throw new ArgumentException("No vanilla prefab " + basePrefabName);
            ItemPrefab = Object.Instantiate(vanilla);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemConfig = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }
}

namespace Jotunn.Configs
{
    public sealed class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }

    public sealed class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) => (Item, Amount, AmountPerLevel, Recover) = (item, amount, amountPerLevel, recover);
        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }
}
