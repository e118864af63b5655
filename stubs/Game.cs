// Stand-in for the game's own types that src/ patches and calls (global namespace, as in the game), with
// the plain behaviour the plugin's jobs run through: characters with health and a level, a ZDO per object,
// the three spawners, breeding, level visuals, the enemy HUD, and a few prefabs (ZNetScene). No network,
// AI, animation or drawing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public struct ZDOID
{
    public long m_id;
}

/// <summary>An object's saved state: int keys that read back.</summary>
public class ZDO
{
    private static long lastId;
    private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

    public readonly ZDOID m_uid = new ZDOID { m_id = ++lastId };

    public int GetInt(string key, int defaultValue = 0) => ints.TryGetValue(key, out int v) ? v : defaultValue;

    public void Set(string key, int value) => ints[key] = value;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The state that the next view to wake takes, as when an object is loaded from the world.</summary>
    public static ZDO m_initZDO;

    /// <summary>false: another client owns the object.</summary>
    public bool m_ownedHere = true;

    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO();
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_ownedHere;
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

/// <summary>The game's prefabs by name. Prefabs sit under an inactive object, so they are never live.</summary>
public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private readonly GameObject m_root = new GameObject("_Prefabs");

    public ZNetScene()
    {
        m_root.SetActive(false);
        Prefab("vfx_blob_attack");
        Creature<Player>("Player", 500f, null);
        Creature<Character>("Greydwarf", 150f, "_EmissionColor");
        Creature<Character>("Troll", 300f, "_Color");
        Creature<Character>("Eikthyr", 500f, "_EmissionColor").m_boss = true;
        Creature<Character>("Boar_piggy", 30f, "_EmissionColor");
        Creature<Character>("Boar", 100f, "_EmissionColor").gameObject.AddComponent<Procreation>().m_offspring = GetPrefab("Boar_piggy");
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);

    private GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.parent = m_root.transform;
        m_prefabs.Add(prefab);
        return prefab;
    }

    // A creature: its view first (the game wakes views before characters), two level setups and one
    // renderer whose material has the given colour property.
    private T Creature<T>(string name, float health, string colorProperty) where T : Character
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<ZNetView>();
        T character = prefab.AddComponent<T>();
        character.m_name = name;
        character.m_health = health;
        if (colorProperty == null) return character;
        LevelEffects effects = prefab.AddComponent<LevelEffects>();
        effects.m_levelSetups.Add(new LevelEffects.LevelSetup());
        effects.m_levelSetups.Add(new LevelEffects.LevelSetup());
        var material = new Material();
        material.SetColor(colorProperty, Color.white);
        prefab.AddComponent<Renderer>().sharedMaterial = material;
        return character;
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 100f;
    public bool m_tamed;
    public bool m_boss;

    private ZNetView m_nview;
    private int m_level = 1;
    private float m_currentHealth;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_currentHealth = m_health;
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsPlayer() => this is Player;

    public bool IsTamed() => m_tamed;

    public bool IsBoss() => m_boss;

    public int GetLevel() => m_level;

    /// <summary>Stores the level and redraws the level visualisation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        m_level = level;
        foreach (LevelEffects effects in GetComponentsInChildren<LevelEffects>(true)) effects.SetupLevelVisualization(level);
    }

    public float GetMaxHealth() => m_health;

    public float GetHealth() => m_currentHealth;

    public void Heal(float hp, bool showText) => m_currentHealth = Mathf.Min(m_currentHealth + hp, GetMaxHealth());

    /// <summary>Lowers health by the hit's total; at 0 the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_currentHealth -= hit.GetTotalDamage();
        if (m_currentHealth <= 0f) OnDeath();
    }

    /// <summary>Dies and leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath() => Destroy(gameObject);

    public Vector3 GetCenterPoint() => transform.position;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : default;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public float m_bodyArmor;

    public float GetBodyArmor() => m_bodyArmor;

    public static List<Player> GetAllPlayers() => GetAllCharacters().OfType<Player>().ToList();
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit }

    public struct DamageTypes
    {
        public float m_damage, m_fire, m_frost, m_lightning, m_poison;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker;
    public HitType m_hitType;

    public float GetTotalDamage() => m_damage.m_damage + m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning + m_damage.m_poison;

    public void ApplyModifier(float multiplier)
    {
        m_damage.m_damage *= multiplier;
        m_damage.m_fire *= multiplier;
        m_damage.m_frost *= multiplier;
        m_damage.m_lightning *= multiplier;
        m_damage.m_poison *= multiplier;
    }

    /// <summary>The live character whose ZDOID is the attacker's.</summary>
    public Character GetAttacker() =>
        m_attacker.m_id == 0 ? null : Character.GetAllCharacters().Find(c => c.GetZDOID().m_id == m_attacker.m_id);
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public int m_level = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) =>
        Place(critter.m_prefab, spawnPoint, critter.m_level);

    // Every spawner instantiates its prefab and then sets a level of its own.
    internal static Character Place(GameObject prefab, Vector3 position, int level)
    {
        Character character = Instantiate(prefab, position, Quaternion.identity).GetComponent<Character>();
        character.SetLevel(level);
        return character;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_level = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character Spawn() => SpawnSystem.Place(m_creaturePrefab, transform.position, m_level);
}

public class SpawnArea : MonoBehaviour
{
    public GameObject m_prefab;
    public int m_level = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character SpawnOne() => SpawnSystem.Place(m_prefab, transform.position, m_level);
}

/// <summary>Breeding of a tamed creature. The frame loop's Update is the game's repeating call.</summary>
public class Procreation : MonoBehaviour
{
    private const string KeyPregnant = "pregnant";

    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    public float m_partnerCheckRange = 4f;

    private Character m_character;
    private ZNetView m_nview;
    private GameObject m_myPrefab;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_myPrefab = ZNetScene.instance?.GetPrefab(gameObject.name.Replace("(Clone)", ""));
    }

    private void Update() => Procreate();

    /// <summary>With a tamed partner in range the mother gets pregnant; on a later call she gives birth
    /// beside her, and the newborn takes her level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(KeyPregnant) == 1)
        {
            zdo.Set(KeyPregnant, 0);
            Vector3 beside = transform.position + new Vector3(1f, 0f, 0f);
            Instantiate(m_offspring, beside, Quaternion.identity).GetComponent<Character>().SetLevel(m_character.GetLevel());
            return;
        }
        string partner = (m_seperatePartner != null ? m_seperatePartner : m_myPrefab)?.name;
        if (Character.GetAllCharacters().Any(c => c != m_character && c.IsTamed() && c.gameObject.name.Replace("(Clone)", "") == partner
                && Vector3.Distance(c.transform.position, transform.position) <= m_partnerCheckRange))
            MakePregnant();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MakePregnant() => m_nview.GetZDO().Set(KeyPregnant, 1);
}

public class LevelEffects : MonoBehaviour
{
    public class LevelSetup
    {
        public float m_scale = 1f;
    }

    /// <summary>The setups for level 2 upwards.</summary>
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    /// <summary>Sets the scale from the level's setup; level 1, or a level with no setup, keeps scale 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        float scale = level > 1 && level - 2 < m_levelSetups.Count ? m_levelSetups[level - 2].m_scale : 1f;
        transform.localScale = Vector3.one * scale;
    }
}

public class Sadle
{
}

/// <summary>Nameplates for creatures near the local player: a name label and star rows level_2 (one star)
/// and level_3 (two stars).</summary>
public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
    }

    public float m_maxShowDistance = 10f;

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private GameObject m_baseHud;

    private void Awake()
    {
        m_baseHud = Child(gameObject, "BaseHud");
        m_baseHud.SetActive(false);
        Child(m_baseHud, "Name").AddComponent<TextMeshProUGUI>();
        for (int stars = 1; stars <= 2; stars++)
        {
            GameObject row = Child(m_baseHud, "level_" + (stars + 1));
            for (int k = 0; k < stars; k++) Child(row, "star").transform.localPosition = new Vector3(16f * k - 8f, 0f, 0f);
        }
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (Character c in Character.GetAllCharacters().ToArray())
            if (!c.IsPlayer() && Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance) ShowHud(c, false);
        UpdateHuds(player, null, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        GameObject gui = Instantiate(m_baseHud, transform);
        gui.SetActive(true);
        var hud = new HudData { m_character = c, m_gui = gui, m_name = gui.transform.Find("Name").GetComponent<TextMeshProUGUI>() };
        hud.m_name.text = c.m_name;
        m_huds.Add(c, hud);
    }

    /// <summary>Drops the nameplates of dead creatures and shows the star row of each creature's level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, Sadle mount, float dt)
    {
        foreach (HudData hud in m_huds.Values.ToArray())
        {
            if (hud.m_character == null)
            {
                Destroy(hud.m_gui);
                m_huds.Remove(hud.m_character);
                continue;
            }
            int level = hud.m_character.GetLevel();
            hud.m_gui.transform.Find("level_2").gameObject.SetActive(level == 2);
            hud.m_gui.transform.Find("level_3").gameObject.SetActive(level == 3);
        }
    }
}
