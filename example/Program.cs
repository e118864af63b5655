// The host's part, played as the game and BepInEx would: loads the plugin, then makes the game's calls that
// reach each job. Arguments: [bosses defeated 0-6] [creatures to spawn] [seed] [-nographics] [-cllc]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using ReefLevels;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

// Flags are removed first, so numbers keep their positions wherever a flag appears. With "3 -cllc
// 12", Arg(0) is 3 and Arg(1) is 12. Arg returns the fallback when the position is absent, and
// int.Parse throws on a non-numeric argument.
string[] numbers = args.Where(a => !a.StartsWith("-")).ToArray();
int Arg(int index, int fallback) => index < numbers.Length ? int.Parse(numbers[index], CultureInfo.InvariantCulture) : fallback;
// The seed is set only when a third number is given; otherwise the random source keeps its
// unseeded default.
if (numbers.Length > 2) UnityEngine.Random.InitState(Arg(2, 0));
// An empty PluginInfo under this GUID is enough for the GUID to appear among the loaded plugins.
if (args.Contains("-cllc")) Chainloader.PluginInfos["org.bepinex.plugins.creaturelevelcontrol"] = new PluginInfo();

// The plugin's Awake runs inside this call, before ZoneSystem.instance and ZNetScene.instance are
// assigned below.
ReefLevelsPlugin plugin = Chainloader.LoadPlugin<ReefLevelsPlugin>();
Console.WriteLine("config file: " + plugin.Config.ConfigFilePath);

ZoneSystem.instance = new ZoneSystem();
string[] bossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" };
// Keys are set in list order: an argument of 2 sets the first two keys, and anything above 6 sets
// all six.
foreach (string key in bossKeys.Take(Arg(0, 0))) ZoneSystem.instance.SetGlobalKey(key);
ZNetScene scene = ZNetScene.instance = new ZNetScene();
// The prefab's root is inactive, but the copy has no parent, so it is active and wakes at the
// origin.
Player player = Object.Instantiate(scene.GetPrefab("Player"), default, Quaternion.identity).GetComponent<Player>();
player.m_bodyArmor = 20f;
// EnemyHud.LateUpdate does nothing until a local player is set, and it measures its show distance
// from this player.
Player.m_localPlayer = player;
EnemyHud hud = new GameObject("EnemyHud").AddComponent<EnemyHud>();

string[] paths = { "SpawnSystem", "CreatureSpawner", "SpawnArea" };
var spawnSystem = new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
var creatureSpawner = new GameObject("CreatureSpawner").AddComponent<CreatureSpawner>();
var spawnArea = new GameObject("SpawnArea").AddComponent<SpawnArea>();
Character Spawn(string prefab, int path, Vector3 at, int level)
{
    GameObject p = scene.GetPrefab(prefab);
    creatureSpawner.transform.position = spawnArea.transform.position = at;
    (creatureSpawner.m_creaturePrefab, creatureSpawner.m_level, spawnArea.m_prefab, spawnArea.m_level) = (p, level, p, level);
    return path == 0 ? spawnSystem.Spawn(new SpawnSystem.SpawnData { m_prefab = p, m_level = level }, at, false)
        : path == 1 ? creatureSpawner.Spawn() : spawnArea.SpawnOne();
}

string[] infusions = { "none", "Lightning", "Fire", "Frost", "Poison", "Chaos", "Spirit" };
// A creature whose ZDO never had the key reads 0, which prints as "none".
int InfusionOf(Character c) => c.GetComponent<ZNetView>().GetZDO().GetInt("ReefLevels.infusion", 0);
Color Tint(Character c)
{
    var block = new MaterialPropertyBlock();
    Renderer renderer = c.GetComponent<Renderer>();
    renderer.GetPropertyBlock(block);
    // Troll's material has _Color and the others have _EmissionColor. If the renderer has no
    // override for that property, the block returns default, so the tint prints as RGBA(0.000,
    // 0.000, 0.000, 0.000).
    return block.GetColor(renderer.sharedMaterial.HasProperty("_EmissionColor") ? "_EmissionColor" : "_Color");
}

string[] kinds = { "Greydwarf", "Troll", "Boar" };
var spawned = new List<Character>();
for (int i = 0; i < Arg(1, 9); i++)
{
    // For i = 4: kinds[4 / 3 % 3] is Troll, path 4 % 3 = 1 is CreatureSpawner, and z is 4 % 9 - 4
    // = 0. All positions lie within about 6.4 units of the player, inside the HUD's 10-unit range.
    Character c = Spawn(kinds[i / 3 % kinds.Length], i % 3, new Vector3(5f, 0f, i % 9 - 4f), 1);
    spawned.Add(c);
    Console.WriteLine($"{c.m_name,-10} {paths[i % 3],-15} stars {c.GetLevel() - 1}  infusion {infusions[InfusionOf(c)],-9} scale {c.transform.localScale.x:0.00}  tint {Tint(c)}");
}

// This Greydwarf is placed without any spawner and sits 40 units away, beyond the HUD range.
Character outside = Object.Instantiate(scene.GetPrefab("Greydwarf"), new Vector3(40f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
outside.SetLevel(3);
// The flag is set on the prefab, so this and every later Troll copy starts tamed.
scene.GetPrefab("Troll").GetComponent<Character>().m_tamed = true;
Character tamed = Spawn("Troll", 1, new Vector3(40f, 0f, 5f), 3);
Character boss = Spawn("Eikthyr", 2, new Vector3(40f, 0f, 10f), 3);
Console.WriteLine($"level 3 kept: outside a spawn {outside.GetLevel()}, tamed {tamed.GetLevel()}, boss {boss.GetLevel()}");

Character chaos = spawned.FirstOrDefault(c => InfusionOf(c) == 5);
// One frame of 1 s is run to take the first tint; the next call adds five frames, 5 s in all.
Frames.Run(1, 1f);
Color first = chaos != null ? Tint(chaos) : default;
Frames.Run(5, 1f);
if (chaos != null) Console.WriteLine($"Chaos {chaos.m_name} tint {first} -> after 5 s {Tint(chaos)}");
// BaseHud is inactive and so is skipped; every active child is one creature's nameplate.
for (int i = 0; i < hud.transform.childCount; i++)
{
    Transform gui = hud.transform.GetChild(i);
    if (!gui.gameObject.activeSelf) continue;
    var rows = Enumerable.Range(0, gui.childCount).Select(gui.GetChild).Where(r => r.gameObject.name.StartsWith("level_") && r.gameObject.activeSelf);
    Console.WriteLine($"nameplate \"{gui.Find("Name").GetComponent<TextMeshProUGUI>().text}\" rows shown: {string.Join(",", rows.Select(r => r.gameObject.name))}");
}

string Damage(HitData h) => $"blunt {h.m_damage.m_damage:0.#} fire {h.m_damage.m_fire:0.#} frost {h.m_damage.m_frost:0.#} lightning {h.m_damage.m_lightning:0.#}";
foreach (Character c in spawned.Where(c => InfusionOf(c) != 0))
{
    // This 20-point hit from the player sets the health that the Spirit (6) line compares against.
    c.Damage(new HitData { m_damage = { m_damage = 20f }, m_attacker = player.GetZDOID() });
    float health = c.GetHealth();
    // HitData is a class, so player.Damage works on this same object, and the second Damage(hit)
    // shows any change made during the call.
    var hit = new HitData { m_damage = { m_damage = 200f }, m_attacker = c.GetZDOID(), m_hitType = HitData.HitType.EnemyHit };
    string before = Damage(hit);
    player.Damage(hit);
    Console.WriteLine($"{infusions[InfusionOf(c)]} {c.m_name} hits the player: {before} -> {Damage(hit)}" + (InfusionOf(c) == 6 ? $"; its health {health:0.#} -> {c.GetHealth():0.#}" : ""));
    // Heal is capped at the 500 maximum, so each creature's line starts from full player health.
    player.Heal(1000f, false);
}
foreach (Character c in spawned)
{
    string name = infusions[InfusionOf(c)] + " " + c.m_name;
    float health = player.GetHealth();
    c.transform.position = new Vector3(2f, 0f, 0f);
    // 10000 points exceeds any prefab's health, so each creature dies 2 units from the player.
    c.Damage(new HitData { m_damage = { m_damage = 10000f }, m_attacker = player.GetZDOID() });
    if (player.GetHealth() < health) Console.WriteLine($"{name} dies beside the player: burst, player health {health:0.#} -> {player.GetHealth():0.#}");
    player.Heal(1000f, false);
}

Character Tamed(int level, float x)
{
    Character c = Object.Instantiate(scene.GetPrefab("Boar"), new Vector3(x, 0f, 60f), Quaternion.identity).GetComponent<Character>();
    c.m_tamed = true;
    c.SetLevel(level);
    return c;
}
// The boars stand 1 unit apart, within the partner range of 4. Levels 3 and 4 print as 2 and 3
// stars.
Character mother = Tamed(3, 0f), sire = Tamed(4, 1f);
List<Character> newborns = new List<Character>();
// Each tamed boar becomes pregnant on one frame and gives birth on a later one, so the loop runs
// until a piggy appears or 10 frames pass.
for (int frame = 0; frame < 10 && newborns.Count == 0; frame++)
{
    Frames.Run(1, 1f);
    newborns = Character.GetAllCharacters().Where(c => c.m_name == "Boar_piggy").ToList();
}
Console.WriteLine($"breeding: tamed boars with {mother.GetLevel() - 1} and {sire.GetLevel() - 1} stars; the newborn of each: {string.Join(" and ", newborns.Select(c => c.GetLevel() - 1))} stars");
// The plugin component is awake, so this runs its OnDestroy at once.
Object.Destroy(plugin);
