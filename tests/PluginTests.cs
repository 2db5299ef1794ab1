/*
 * Tests for the Rotheart plug-in: each test adds it to a fresh GameObject, raises
 * VanillaPrefabs.Load, and checks the registered status effects, prefab, item and Harmony patches
 * against live game objects. The constructor clears the shared manager registries before creating
 * the plug-in, and Dispose destroys the plug-in, every spawned body and the local-player
 * reference, so no test sees another's state. A typical test runs Load, Wearer, FullAdrenaline,
 * then Step, and reads health or active effects. Characters stand along the x axis, so x is their
 * distance from the wearer at the origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Rotheart;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony patches and the stand-in host are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rotheart.Tests;

/// <summary>Each test loads the plug-in as BepInEx does; the vanilla prefabs load through the stand-in host.</summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The tests read the patch info of these two methods by owner, and patch the first one from a
    /// second Harmony instance.
    /// </summary>
    private static readonly MethodInfo Capacity = AccessTools.Method(typeof(Player), nameof(Player.GetMaxAdrenaline));
    private static readonly MethodInfo Unequip = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem));
    private readonly GameObject loader = new("BepInEx");
    /// <summary>
    /// Every body from Spawn is kept here so Dispose can destroy it after the test.
    /// </summary>
    private readonly List<GameObject> spawned = new();
    private readonly Plugin plugin;

    public PluginTests()
    {
        // The managers are singletons shared by all tests; clearing them first lets Load and the
        // Register test use Single and indexes 0 and 1 without entries left over from an earlier
        // test.
        ItemManager.Instance.Items.Clear();
        ItemManager.Instance.StatusEffects.Clear();
        PrefabManager.Instance.Prefabs.Clear();
        // Adding the component runs Awake, which patches but registers nothing until
        // VanillaPrefabs.Load fires.
        plugin = loader.AddComponent<Plugin>();
    }

    public void Dispose()
    {
        // Destroying the loader also destroys the plug-in, whose teardown removes its patches and
        // subscription, so the next test's constructor starts unpatched.
        Object.DestroyImmediate(loader);
        spawned.ForEach(Object.DestroyImmediate);
        Player.m_localPlayer = null;
    }

    private static ItemDrop.ItemData Load()
    {
        // Single throws if registration failed or added a second item, so every caller also checks
        // that exactly one item exists.
        VanillaPrefabs.Load();
        return ItemManager.Instance.Items.Single().ItemDrop.m_itemData;
    }

    private T Spawn<T>(float x, Character.Faction faction = Character.Faction.ForestMonsters) where T : Character, new()
    {
        var body = new GameObject(typeof(T).Name);
        spawned.Add(body);
        // Only x varies: 3 is inside the miasma's reach and 6.5 is outside it.
        body.transform.localPosition = new Vector3(x, 0f, 0f);
        T character = body.AddComponent<T>();
        // The default faction makes a hostile target; the Players faction is among the cases the
        // miasma spares.
        character.m_faction = faction;
        return character;
    }

    /// <summary>The local player, owning its network view, wearing the item.</summary>
    private Player Wearer(ItemDrop.ItemData item)
    {
        Player player = Spawn<Player>(0f, Character.Faction.Players);
        // The wearer owns this network view; one test removes it to show that pulses then stop.
        player.gameObject.AddComponent<ZNetView>();
        Player.m_localPlayer = player;
        player.EquipItem(item);
        return player;
    }

    private static bool Runs(Character character, string effect) => character.GetSEMan().GetStatusEffects().Exists(e => e.name == effect);

    private static void Step(Character character, float seconds)
    {
        // Each tick advances status effects by 0.5 s, so Step(1.5f) runs 3 ticks and Step(0.5f)
        // runs one.
        for (int tick = 0; tick < seconds * 2; tick++) character.GetSEMan().Update(0.5f);
    }

    private static void FullAdrenaline(Player player) => player.AddAdrenaline(player.GetMaxAdrenaline());

    /// <summary>
    /// Empty postfix used as another mod's patch, so that removing this plug-in's patches can be
    /// told apart from removing all patches.
    /// </summary>
    private static void Untouched() { }

    [Fact]
    public void Awake_AppliesBothPatchesAndWaitsForVanillaPrefabs()
    {
        Assert.Equal(new[] { Plugin.Guid }, Harmony.GetPatchInfo(Capacity).Postfixes.Select(p => p.owner));
        Assert.Equal(new[] { Plugin.Guid }, Harmony.GetPatchInfo(Unequip).Postfixes.Select(p => p.owner));
        // Empty because items are added only once the vanilla prefabs load.
        Assert.Empty(ItemManager.Instance.Items);
    }

    [Fact]
    public void Register_AddsEffectsMiasmaAndItemOnceThenLogs()
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        // Output is captured to count log lines and restored in finally, so a throwing Load cannot
        // leave the console redirected.
        Console.SetOut(log);
        try {
            VanillaPrefabs.Load();
            VanillaPrefabs.Load();
        } finally {
            Console.SetOut(console);
        }
        // Two loads give one log line, so the second load registers nothing again.
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("Rotheart registered"));

        var ward = Assert.IsType<SE_Stats>(ItemManager.Instance.StatusEffects[0].StatusEffect);
        Assert.Equal(("RotheartResistance", HitData.DamageType.Poison, HitData.DamageModifier.Resistant), (ward.name, ward.m_mods.Single().m_type, ward.m_mods.Single().m_modifier));
        var aura = Assert.IsType<RotheartAura>(ItemManager.Instance.StatusEffects[1].StatusEffect);
        EffectList.EffectData start = aura.m_startEffects.m_effectPrefabs.Single();
        // The aura lasts 10 s and its start effect is attached to the wearer.
        Assert.Equal(("RotheartAura", 10f, true, true), (aura.name, aura.m_ttl, start.m_enabled, start.m_attach));

        GameObject miasma = Assert.Single(PrefabManager.Instance.Prefabs).Prefab;
        Assert.Same(miasma, start.m_prefab);
        Assert.Equal(("RotheartMiasma", false), (miasma.name, miasma.GetComponent<ZNetView>().m_persistent));
        // The ?? chain yields the first of the three components found; null means the miasma has
        // none of them.
        Assert.Null(miasma.GetComponent<Collider>() ?? miasma.GetComponent<MeshFilter>() ?? (Component)miasma.GetComponent<MeshRenderer>());
        Assert.Equal("vfx_RotheartAura", miasma.transform.GetChild(0).name);
        Assert.Equal(new[] { "GroundMotes", "OozeWisps" }, miasma.GetComponentsInChildren<ParticleSystem>().Select(p => p.name));

        CustomItem item = Assert.Single(ItemManager.Instance.Items);
        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        // The item's own max adrenaline is 0, so the 10 seen while it is worn comes from the
        // GetMaxAdrenaline postfix.
        Assert.Equal(("Rotheart", ItemDrop.ItemData.ItemType.Trinket, ItemDrop.ItemData.ItemType.None, 2f, 1, 1, false, 0f, 0f, ""),
                     (item.ItemPrefab.name, shared.m_itemType, shared.m_attachOverride, shared.m_weight, shared.m_maxStackSize, shared.m_maxQuality, shared.m_useDurability, shared.m_movementModifier, shared.m_maxAdrenaline, shared.m_setName));
        // The ward runs while the item is equipped, the aura starts on full adrenaline, and there
        // is no set effect.
        Assert.Equal(new StatusEffect[] { ward, aura, null }, new[] { shared.m_equipStatusEffect, shared.m_fullAdrenalineSE, shared.m_setStatusEffect });
        Assert.Empty(shared.m_damageModifiers);
        Assert.Same(ward.m_icon, shared.m_icons.Single());
        // The recipe is flattened into one string so station, level and every requirement are
        // compared at once.
        Assert.Equal("forge 1: 10 Ooze, 5 Guck, 5 Entrails, 5 Iron", $"{item.ItemConfig.CraftingStation} {item.ItemConfig.MinStationLevel}: " + string.Join(", ", item.ItemConfig.Requirements.Select(r => $"{r.Amount} {r.Item}")));
        Assert.Equal(new[] { "attach", "attach_Hips" }, new[] { item.ItemPrefab.transform.GetChild(0).name, item.ItemPrefab.transform.GetChild(1).name });
        Assert.Equal(2, item.ItemPrefab.transform.childCount);
        // The hip attachment starts inactive.
        Assert.False(item.ItemPrefab.transform.GetChild(1).gameObject.activeSelf);
        Assert.All(item.ItemPrefab.GetComponentsInChildren<MeshFilter>(true), f => Assert.StartsWith("Rotheart/", f.sharedMesh.name));
        // The placeholder mesh holds three parts with the material indices 0, 5 and 4; the icon is 64x64.
        MeshRenderer[] parts = item.ItemPrefab.transform.GetChild(0).gameObject.GetComponentsInChildren<MeshRenderer>();
        Assert.Equal(new[] { "Heart_0 Rotheart finish 0", "Heart_5 Rotheart finish 5", "Heart_4 Rotheart finish 4" }, parts.Select(p => p.name + " " + p.sharedMaterial.name));
        Assert.Equal((64f, 64f), (shared.m_icons[0].rect.width, shared.m_icons[0].rect.height));
    }

    [Fact]
    public void Register_FailureThrowsStaysSubscribedAndRetries()
    {
        // A status effect already registered under the ward's name makes registration throw before
        // any item is added.
        var taken = new CustomStatusEffect(ScriptableObject.CreateInstance<SE_Stats>());
        taken.StatusEffect.name = "RotheartResistance";
        ItemManager.Instance.AddStatusEffect(taken);
        Assert.Throws<InvalidOperationException>(VanillaPrefabs.Load);
        Assert.Empty(ItemManager.Instance.Items);

        // Once the clash is removed, the next load succeeds, which shows the handler stayed
        // subscribed after the failure.
        ItemManager.Instance.StatusEffects.Remove(taken);
        Load();
    }

    [Fact]
    public void Wearing_RunsPoisonWardUntilTakenOff()
    {
        ItemDrop.ItemData item = Load();
        Player player = Wearer(item);
        Assert.True(Runs(player, "RotheartResistance"));
        player.UnequipItem(item);
        Assert.False(Runs(player, "RotheartResistance"));
    }

    [Fact]
    public void MaxAdrenaline_IsTenOnlyWhileRotheartIsWorn()
    {
        ItemDrop.ItemData item = Load();
        Player player = Wearer(item);
        Assert.Equal(10f, player.GetMaxAdrenaline());
        player.UnequipItem(item);
        Assert.Equal(0f, player.GetMaxAdrenaline());

        // Another item's own value of 5 comes through unchanged while Rotheart is not worn.
        var other = new ItemDrop.ItemData { m_dropPrefab = new GameObject("BeltStrength") };
        other.m_shared.m_maxAdrenaline = 5f;
        player.EquipItem(other);
        Assert.Equal(5f, player.GetMaxAdrenaline());
    }

    [Fact]
    public void FullAdrenaline_PulsesFiveTimesInTenSecondsThenEnds()
    {
        Player player = Wearer(Load());
        Character foe = Spawn<Character>(3f);
        FullAdrenaline(player);
        Step(player, 1.5f);
        // After 1.5 s (3 ticks) there has been no pulse yet.
        Assert.Equal((100f, 100f), (player.GetHealth(), foe.GetHealth()));
        Step(player, 0.5f);
        // The first pulse lands at 2 s: the wearer loses 1 and the foe 12, and the foe's last hit
        // is credited to the wearer.
        Assert.Equal((99f, 88f), (player.GetHealth(), foe.GetHealth()));
        Assert.Same(player, foe.m_lastHit.m_attacker);
        Step(player, 8f);
        // Pulses at 2, 4, 6, 8 and 10 s: 100 - 5 × 1 = 95 and 100 - 5 × 12 = 40.
        Assert.Equal((95f, 40f), (player.GetHealth(), foe.GetHealth()));
        Step(player, 0.5f);
        // Half a second past the 10 s lifetime, the aura is gone.
        Assert.False(Runs(player, "RotheartAura"));
    }

    [Fact]
    public void Miasma_HitsOnlyLivingUntamedNonPlayerEnemiesInRange()
    {
        Player player = Wearer(Load());
        Character foe = Spawn<Character>(3f);
        Character tamed = Spawn<Character>(3f);
        tamed.m_tamed = true;
        Character dead = Spawn<Character>(3f);
        dead.SetHealth(0f);
        // Spared, in order: tamed, dead, another player, a Players-faction creature, and a foe at
        // 6.5, beyond reach.
        Character[] spared = { tamed, dead, Spawn<Player>(3f), Spawn<Character>(3f, Character.Faction.Players), Spawn<Character>(6.5f) };
        FullAdrenaline(player);
        Step(player, 2f);
        Assert.Equal(88f, foe.GetHealth());
        // The dead creature stays at 0, so a pulse neither damages nor revives it.
        Assert.Equal(new[] { 100f, 0f, 100f, 100f, 100f }, spared.Select(c => c.GetHealth()));
    }

    [Fact]
    public void Miasma_NeverTakesTheWearerBelowOne()
    {
        Player player = Wearer(Load());
        player.SetHealth(1.5f);
        FullAdrenaline(player);
        // One pulse would take 1.5 to 0.5, but the wearer is held at 1.
        Step(player, 2f);
        Assert.Equal(1f, player.GetHealth());
        Step(player, 2f);
        Assert.Equal(1f, player.GetHealth());
        // Health already below 1 is left as it is, neither raised nor lowered.
        player.SetHealth(0.5f);
        Step(player, 2f);
        Assert.Equal(0.5f, player.GetHealth());
    }

    [Fact]
    public void Miasma_PulsesOnlyForTheLocalOwnerOutsideTeleportAndCutscene()
    {
        Player player = Wearer(Load());
        Character foe = Spawn<Character>(3f);
        FullAdrenaline(player);
        // Each 2 s window would hold a pulse if nothing blocked it; each block is set for one
        // window and then cleared.
        player.m_teleporting = true;
        Step(player, 2f);
        player.m_teleporting = false;
        player.m_inCutscene = true;
        Step(player, 2f);
        player.m_inCutscene = false;
        // Another player becomes the local one, so the wearer is no longer the local owner.
        Player.m_localPlayer = Spawn<Player>(20f, Character.Faction.Players);
        Step(player, 2f);
        Player.m_localPlayer = player;
        Object.DestroyImmediate(player.GetComponent<ZNetView>());
        Step(player, 2f);
        Assert.Equal((100f, 100f), (player.GetHealth(), foe.GetHealth()));
    }

    [Fact]
    public void Miasma_RestartResetsThePulseCount()
    {
        Player player = Wearer(Load());
        Character foe = Spawn<Character>(3f);
        FullAdrenaline(player);
        Step(player, 5f);
        FullAdrenaline(player);
        Step(player, 10f);
        // 5 s gives pulses at 2 and 4 s; the restart then gives five in 10 s: 7 × 12 = 84, leaving
        // 16.
        Assert.Equal(100f - 7 * 12f, foe.GetHealth());
    }

    [Fact]
    public void Miasma_EndsWhenTheWearerDiesOrIsNoPlayer()
    {
        ItemDrop.ItemData item = Load();
        Player player = Wearer(item);
        FullAdrenaline(player);
        // A dead wearer loses the aura on the next tick.
        player.SetHealth(0f);
        Step(player, 0.5f);
        Assert.False(Runs(player, "RotheartAura"));

        Character creature = Spawn<Character>(3f);
        // The aura added directly to a non-player ends on its first tick.
        creature.GetSEMan().AddStatusEffect(item.m_shared.m_fullAdrenalineSE);
        Step(creature, 0.5f);
        Assert.False(Runs(creature, "RotheartAura"));
    }

    [Fact]
    public void Unequip_EndsMiasmaOnlyWhenRotheartLeavesTheSlot()
    {
        ItemDrop.ItemData item = Load();
        Player player = Wearer(item);
        FullAdrenaline(player);
        // Unequipping an item that is not Rotheart leaves the aura running.
        player.UnequipItem(new ItemDrop.ItemData());
        Assert.True(Runs(player, "RotheartAura"));
        player.UnequipItem(item);
        Assert.False(Runs(player, "RotheartAura"));
    }

    [Fact]
    public void OnDestroy_RemovesOnlyThisPluginsPatchesAndSubscription()
    {
        Player player = Wearer(Load());
        var other = new Harmony("other.mod");
        // Another mod patches the same method, so only this plug-in's patches should go.
        other.Patch(Capacity, postfix: new HarmonyMethod(typeof(PluginTests), nameof(Untouched)));
        try {
            Object.DestroyImmediate(plugin);
            // This is 0 even though the item is still worn, because the plug-in's postfix is gone.
            Assert.Equal(0f, player.GetMaxAdrenaline());
            Assert.Equal(new[] { "other.mod" }, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct());
        } finally {
            // Removing the foreign patch in finally keeps it from leaking into later tests.
            other.UnpatchAll(other.Id);
        }

        ItemManager.Instance.Items.Clear();
        ItemManager.Instance.StatusEffects.Clear();
        // A plug-in created and destroyed right away must leave no handler, so the load after it
        // registers nothing.
        Object.DestroyImmediate(loader.AddComponent<Plugin>());
        VanillaPrefabs.Load();
        Assert.Empty(ItemManager.Instance.Items);
    }
}
