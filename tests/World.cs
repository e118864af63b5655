/*
 * Gives every test a fresh, repeatable world. The constructor clears the config file and plugin
 * registry, forces a graphics device and seeds the random generator. It also installs new
 * ZoneSystem and ZNetScene singletons and loads the plugin unless told not to. Dispose destroys
 * every character, each helper object and the plugin, then resets the statics a test may set. The
 * helpers spawn, instantiate or preload creatures, make hits and read tints and console output.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

// Harmony's patches are process-wide: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReefLevels.Tests
{
    /// <summary>Each test: default settings, a world with the game's prefabs and the plugin loaded as the
    /// host loads it; at the end the plugin and every creature are destroyed.</summary>
    public abstract class World : IDisposable
    {
        protected static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "reef.levels.cfg");
        protected readonly ZNetScene Scene;
        protected ReefLevelsPlugin Plugin;
        private readonly System.Collections.Generic.List<GameObject> made = new System.Collections.Generic.List<GameObject>();

        protected World(bool load = true)
        {
            // Deleting the file makes the plugin write its defaults afresh, which PluginTests
            // counts.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            // Removes any CreatureLevelControl entry a previous test added; the non-null device
            // undoes the headless case.
            Chainloader.PluginInfos.Clear();
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            // A fixed seed makes every random draw repeat between runs.
            UnityEngine.Random.InitState(1);
            ZoneSystem.instance = new ZoneSystem();
            // A new scene each test means edits to its prefabs do not carry over.
            Scene = ZNetScene.instance = new ZNetScene();
            if (load) Plugin = Chainloader.LoadPlugin<ReefLevelsPlugin>();
        }

        public void Dispose()
        {
            foreach (Character c in Character.GetAllCharacters().ToArray()) Object.Destroy(c.gameObject);
            foreach (GameObject g in made) Object.Destroy(g);
            // Destroying the plugin removes its patches, as PluginTests asserts.
            Object.Destroy(Plugin);
            Player.m_localPlayer = null;
            // Cleared so a ZDO prepared but not used cannot reach the next test's creatures.
            ZNetView.m_initZDO = null;
        }

        protected T Host<T>() where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name);
            // Tracked so Dispose destroys the host, which is not a character.
            made.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>Spawns through SpawnSystem.Spawn (path 0), CreatureSpawner.Spawn (1) or SpawnArea.SpawnOne (2).</summary>
        protected Character Spawn(string prefab, int path = 0, int level = 3, Vector3 at = default)
        {
            GameObject p = Scene.GetPrefab(prefab);
            if (path == 0) return Host<SpawnSystem>().Spawn(new SpawnSystem.SpawnData { m_prefab = p, m_level = level }, at, false);
            if (path == 1)
            {
                var spawner = Host<CreatureSpawner>();
                (spawner.m_creaturePrefab, spawner.m_level, spawner.transform.position) = (p, level, at);
                return spawner.Spawn();
            }
            var area = Host<SpawnArea>();
            (area.m_prefab, area.m_level, area.transform.position) = (p, level, at);
            return area.SpawnOne();
        }

        /// <summary>A creature made outside a spawn.</summary>
        protected Character Make(string prefab, Vector3 at = default) =>
            Object.Instantiate(Scene.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        /// <summary>A creature loaded from the world with an infusion already rolled.</summary>
        protected Character Loaded(string prefab, int infusion, Vector3 at = default)
        {
            // Set before instantiation so the new creature starts from a ZDO holding the infusion.
            ZNetView.m_initZDO = new ZDO();
            ZNetView.m_initZDO.Set(Roll.KeyInfusion, infusion);
            return Make(prefab, at);
        }

        protected static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();

        protected static HitData Hit(Character attacker, float damage) =>
            new HitData { m_damage = { m_damage = damage }, m_attacker = attacker.GetZDOID() };

        /// <summary>The colour that a creature's renderer holds for the property its material has.</summary>
        protected static string Tint(Character c)
        {
            var block = new MaterialPropertyBlock();
            Renderer renderer = c.GetComponent<Renderer>();
            renderer.GetPropertyBlock(block);
            return block.GetColor(renderer.sharedMaterial.HasProperty("_EmissionColor") ? "_EmissionColor" : "_Color").ToString();
        }

        protected static string Captured(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Restored in finally, so a throwing action does not leave the console redirected.
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }
    }
}
