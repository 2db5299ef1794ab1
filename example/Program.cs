// The start: plays the host's part. It loads the plug-in as BepInEx does and the vanilla prefabs as the
// game does, then a local player wears Rotheart among four other characters.
using System;
using System.Linq;
using Jotunn.Managers;
using Rotheart;
using UnityEngine;
using Object = UnityEngine.Object;

// AddComponent runs the plug-in's Awake before it returns, so any handler that Awake adds to
// PrefabManager.OnVanillaPrefabsAvailable is in place when VanillaPrefabs.Load raises that event
// on the next line.
Plugin plugin = new GameObject("BepInEx").AddComponent<Plugin>();
VanillaPrefabs.Load();
foreach (var item in ItemManager.Instance.Items)
    Console.WriteLine($"Item {item.ItemPrefab.name}: recipe at {item.ItemConfig.CraftingStation} level {item.ItemConfig.MinStationLevel} from " +
                      string.Join(", ", item.ItemConfig.Requirements.Select(r => $"{r.Amount} {r.Item}")));
foreach (var effect in ItemManager.Instance.StatusEffects) Console.WriteLine($"Status effect {effect.StatusEffect.name}");
foreach (var prefab in PrefabManager.Instance.Prefabs) Console.WriteLine($"Prefab {prefab.Prefab.name}");

// Each Spawn runs Character.Awake, which adds the body to the list that GetCharactersInRange
// searches; the body has no parent, so its position is its localPosition.
var player = Spawn<Player>("Player", 0f, 0f, Character.Faction.Players);
player.gameObject.AddComponent<ZNetView>();
Player.m_localPlayer = player;
Character[] characters = {
    player, Spawn<Character>("Hostile at 3 m", 3f, 0f, Character.Faction.ForestMonsters), Spawn<Character>("Tamed at 3 m", -3f, 0f, Character.Faction.ForestMonsters),
    Spawn<Player>("Other player at 3 m", 0f, 3f, Character.Faction.Players), Spawn<Character>("Hostile at 10 m", 10f, 0f, Character.Faction.ForestMonsters),
};
characters[2].m_tamed = true;

// Takes the first item the plug-in registered; if none was registered, this index throws.
ItemDrop.ItemData rotheart = ItemManager.Instance.Items[0].ItemDrop.m_itemData;
player.EquipItem(rotheart);
PrintEffects("Rotheart equipped");
Console.WriteLine($"Max adrenaline: {player.GetMaxAdrenaline()}");
// Each call adds 1. Once the total reaches GetMaxAdrenaline, the call starts the full-adrenaline
// effect and resets the total to 0. With a maximum of 10 the tenth call fires it; with a maximum
// of 0 or one above 10, no call does.
for (int i = 0; i < 10; i++) player.AddAdrenaline(1f);
PrintEffects("Adrenaline full");
string health = "";
// Ticks 0 to 22, 0.5 s apart, cover 0 to 11 s. Tick 0 always prints the starting health, because
// health begins empty; later ticks print only when some character's health has changed.
for (int tick = 0; tick <= 22; tick++) {
    if (tick > 0) player.GetSEMan().Update(0.5f);
    string now = string.Join(", ", characters.Select(c => $"{c.name} {c.GetHealth()}"));
    if (now != health) Console.WriteLine($"{tick * 0.5f,4:0.0} s: {health = now}");
}
PrintEffects("After 11 s");

player.AddAdrenaline(player.GetMaxAdrenaline());
PrintEffects("Adrenaline full again");
player.UnequipItem(rotheart);
PrintEffects("Rotheart unequipped");
Object.DestroyImmediate(plugin);
Console.WriteLine($"Plug-in unloaded; max adrenaline: {player.GetMaxAdrenaline()}");

void PrintEffects(string when) => Console.WriteLine($"{when}; running: [{string.Join(", ", player.GetSEMan().GetStatusEffects().Select(e => e.name))}]");

static T Spawn<T>(string name, float x, float z, Character.Faction faction) where T : Character, new()
{
    var body = new GameObject(name);
    body.transform.localPosition = new Vector3(x, 0f, z);
    T character = body.AddComponent<T>();
    character.m_faction = faction;
    return character;
}
