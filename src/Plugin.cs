/*
 * Registers the Rotheart trinket and its effects with the game through Jotunn, and patches two
 * game methods so the item's adrenaline and aura rules apply. Awake applies the Harmony patches
 * and defers Register until vanilla prefabs exist. Register then builds a poison-resistance
 * effect, a particle "miasma" prefab and the aura status effect, and turns a cloned belt into the
 * trinket. IsEquipped reads the wearer's trinket slot by reflection and is shared by both patches
 * and by RotheartAura. The aura's name, AuraHash and the unequip patch all depend on the same
 * "RotheartAura" string.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rotheart
{
    [BepInPlugin(Guid, "Rotheart", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "minetix.rotheart";
        public const string ItemName = "Rotheart";
        /// <summary>
        /// Must match the name given to the aura status effect in Register, because the unequip
        /// patch removes the effect by this hash.
        /// </summary>
        internal static readonly int AuraHash = StringExtensionMethods.GetStableHashCode("RotheartAura");
        /// <summary>
        /// Gives direct access to Humanoid's private trinket-slot field, so IsEquipped can read it
        /// without a public accessor.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Trinket =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");
        private Harmony patches;

        private void Awake()
        {
            patches = new Harmony(Guid);
            // Applies every [HarmonyPatch] class in this assembly, which here means the two nested
            // patch classes below.
            patches.PatchAll();
            // Register clones the vanilla "BeltStrength" prefab and names the "forge" station, so
            // it can only run once vanilla prefabs are loaded.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // The null check covers the case where Awake never created the Harmony instance.
            patches?.UnpatchSelf();
        }

        internal static bool IsEquipped(Humanoid wearer)
        {
            ItemDrop.ItemData item = Trinket(wearer);
            // Matches on the drop prefab's name rather than on a particular item instance, so any
            // copy of the trinket counts, and a slot item without a drop prefab counts as not
            // equipped.
            return item != null && item.m_dropPrefab && item.m_dropPrefab.name == ItemName;
        }

        private void Register()
        {
            Sprite icon = RotheartAssets.Icon();
            var poisonWard = ScriptableObject.CreateInstance<SE_Stats>();
            poisonWard.name = "RotheartResistance";
            poisonWard.m_name = "Rotheart ward";
            poisonWard.m_icon = icon;
            poisonWard.m_tooltip = "50% less poison damage while equipped.";
            // The ward only applies while the trinket is worn, because it is attached below as the
            // item's equip status effect.
            poisonWard.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant });

            GameObject miasma = PrefabManager.Instance.CreateEmptyPrefab("RotheartMiasma");
            // Instances are marked non-persistent, so spawned copies of the miasma are not saved
            // with the world.
            miasma.GetComponent<ZNetView>().m_persistent = false;
            // Strips the collider and mesh components from the empty prefab, so only the attached
            // particles are visible and nothing collides.
            Object.DestroyImmediate(miasma.GetComponent<Collider>());
            Object.DestroyImmediate(miasma.GetComponent<MeshRenderer>());
            Object.DestroyImmediate(miasma.GetComponent<MeshFilter>());
            GameObject aura = RotheartAssets.CreateAuraPrefab();
            aura.transform.SetParent(miasma.transform, false);
            // The aura is built inactive and only switched on once it sits under the miasma, so
            // every spawned miasma carries active particles.
            aura.SetActive(true);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(miasma));

            var auraStatus = ScriptableObject.CreateInstance<RotheartAura>();
            auraStatus.name = "RotheartAura";
            auraStatus.m_name = "Rotheart miasma";
            auraStatus.m_icon = icon;
            // With a 10 s lifetime and a 2 s interval, RotheartAura.UpdateStatusEffect caps the
            // run at 5 pulses.
            auraStatus.m_ttl = RotheartAura.Duration;
            auraStatus.m_tooltip = "Every 2s: lose 1 health (minimum 1 HP) and deal 12 blunt damage to hostile creatures within 6m.\nSpare other players, tamed creatures and structures. Ends when unequipped.";
            // Attaching the miasma makes the spawned particles follow the wearer for the whole
            // effect.
            auraStatus.m_startEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = miasma, m_enabled = true, m_attach = true } } };

            // Registration stops with an exception if either effect is refused, and because of
            // short-circuiting the aura is not attempted when the ward fails.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(poisonWard)) ||
                !ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(auraStatus)))
                throw new InvalidOperationException("Could not register Rotheart status effects");

            var config = new ItemConfig { Name = ItemName, Description = "A swamp trinket of living ooze, caged in iron and bound with rancid entrails.\nAt 10 adrenaline, automatically unleash a 10-second miasma.", CraftingStation = "forge", MinStationLevel = 1 };
            config.Requirements = new[] { new RequirementConfig("Ooze", 10, 0, true), new RequirementConfig("Guck", 5, 0, true), new RequirementConfig("Entrails", 5, 0, true), new RequirementConfig("Iron", 5, 0, true) };
            // Starts from a copy of the vanilla strength belt and then overrides its shared data
            // so that it behaves as a trinket.
            var item = new CustomItem(ItemName, "BeltStrength", config);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_weight = 2f;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            shared.m_movementModifier = 0f;
            // The item's own capacity is zeroed. The 10-point capacity comes from the
            // AdrenalineCapacity patch, which overrides the result while the trinket is worn.
            shared.m_maxAdrenaline = 0f;
            shared.m_equipStatusEffect = poisonWard;
            // Links the aura as the effect that fires when adrenaline is full.
            shared.m_fullAdrenalineSE = auraStatus;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            // Clears the set bonus and the damage modifiers inherited from the belt, so the poison
            // ward is the only defensive effect.
            shared.m_damageModifiers.Clear();
            shared.m_icons = new[] { icon };
            ReplaceVisual(item.ItemPrefab);

            if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Could not register Rotheart");
            // Unsubscribes after a successful run, so later raises of the event do not try to
            // register the item a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Logger.LogInfo("Rotheart registered: swamp trinket, poison ward, 10-adrenaline miasma and forge recipe.");
        }

        /// <summary>
        /// Replaces the cloned belt's model with Rotheart meshes. The first material found is kept
        /// as a shader fallback before every renderer, mesh filter and attach child is destroyed,
        /// and then a visible "attach" model and a hidden, offset "attach_Hips" model are built.
        /// </summary>
        private static void ReplaceVisual(GameObject prefab)
        {
            MeshRenderer template = prefab.GetComponentInChildren<MeshRenderer>(true);
            Material fallback = template ? template.sharedMaterial : null;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(renderer);
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(filter);
            // Walks the children backwards because DestroyImmediate removes a child at once and
            // would shift the indices of a forward loop.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--) {
                Transform child = prefab.transform.GetChild(i);
                if (child.name == "attach" || child.name.StartsWith("attach_", StringComparison.Ordinal))
                    Object.DestroyImmediate(child.gameObject);
            }

            Transform attach = new GameObject("attach").transform;
            attach.SetParent(prefab.transform, false);
            RotheartAssets.Create(attach, fallback);

            GameObject hips = new GameObject("attach_Hips");
            hips.transform.SetParent(prefab.transform, false);
            RotheartAssets.Create(hips.transform, fallback).transform.localPosition = new Vector3(0.19f, -0.13f, 0.12f);
            // Left inactive so the hip copy does not show alongside the main attach model on the
            // prefab.
            hips.SetActive(false);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxAdrenaline))]
        private static class AdrenalineCapacity
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                // Only overrides the capacity while the trinket is worn. Otherwise the game's own
                // value is returned unchanged.
                if (IsEquipped(__instance)) __result = 10f;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class EndMiasmaOnUnequip
        {
            private static void Postfix(Humanoid __instance)
            {
                // UnequipItem runs for every slot, so the aura is removed only when the trinket
                // slot no longer holds a Rotheart after the unequip completes.
                if (__instance is Player && !IsEquipped(__instance))
                    __instance.GetSEMan().RemoveStatusEffect(AuraHash, false);
            }
        }
    }
}
