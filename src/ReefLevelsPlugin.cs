/*
 * Binds the mod's configuration and then, unless CreatureLevelControl is loaded or the game runs
 * without a graphics device, applies the Harmony patches that roll creature stars, breed newborns,
 * add infusions and show them. All settings live in static config entries, so the patch classes
 * read the current values whenever they run; `Roll.DrawStars` and `Roll.RollOne`, for example,
 * read the star chances, `MaxStars` and `LogRolls` on each roll. The spawn-counting patches and
 * the roll are applied together, because `Roll.CharacterAwake` only rolls while `Roll.Spawning` is
 * above zero. `OnDestroy` removes only the patches made under this plugin's GUID.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace ReefLevels
{
    // Reef Levels — creatures can roll stars, their size grows with them, and a star can
    // bring an elemental INFUSION (fire, frost, poison, lightning, spirit, chaos).
    //
    // On top of that: breeding — a newborn's stars are DRAWN around its parents' (fewer, the same,
    // or more), and the percentages are config.
    //
    // NOT compatible with CreatureLevelControl: when it is loaded, no patch is applied.
    //
    // COMPATIBILITY: no mod-list gate.
    //
    //   [Levels]     MaxStars                   = 2      (0-5; The Reef is balanced for 2)
    //                Chances                    = per world level 0..6, "1-star,2,3,4,5" %
    //                SizePerStar                = 0.10   (+10 % per star)
    //                SizeInDungeons             = false
    //   [Infusions]  Enabled                    = true
    //                Chance                     = 7,7,4,3,1.75,1.25 (%, per infusion)
    //                PerStar                    = 0,0.3,0.6,1,1.3,1.6 (multiplier by star count)
    //                InfusionInName             = true   (name prefix above the nameplate)
    //   [Debug]      LogRolls                   = false
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(CllcGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.Minor)]
    public class ReefLevelsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so `UnpatchSelf` in `OnDestroy` removes only the
        /// patches made here.
        /// </summary>
        public const string GUID = "reef.levels";
        public const string NAME = "Reef Levels";
        public const string VERSION = "0.3.0";

        /// <summary>
        /// Serves both the soft dependency attribute and the presence check in `Awake`.
        /// </summary>
        internal const string CllcGuid = "org.bepinex.plugins.creaturelevelcontrol";
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Stays null when `Awake` returns before patching, which is why `OnDestroy` uses a
        /// null-conditional call.
        /// </summary>
        private Harmony harmony;

        internal static ConfigEntry<int> MaxStars;
        /// <summary>
        /// One row per world level 0 to 5; `Roll.DrawStars` clamps the world level to 5, so a world
        /// with all six bosses defeated also reads row 5.
        /// </summary>
        internal static readonly ConfigEntry<string>[] StarChances = new ConfigEntry<string>[6];
        internal static ConfigEntry<float> SizePerStar;
        internal static ConfigEntry<bool> SizeInDungeons;
        internal static ConfigEntry<bool> InfusionsEnabled;
        /// <summary>
        /// Indexed in the same order as `Names` in `BindConfig`: Fire, Frost, Poison, Lightning,
        /// Spirit, Chaos.
        /// </summary>
        internal static readonly ConfigEntry<float>[] InfusionChance = new ConfigEntry<float>[6];
        /// <summary>
        /// Kept as one comma-separated string of six multipliers, for 0 to 5 stars, rather than six
        /// separate entries.
        /// </summary>
        internal static ConfigEntry<string> InfusionPerStar;
        internal static ConfigEntry<bool> InfusionInName;
        internal static ConfigEntry<float> TintBrightness;
        internal static ConfigEntry<bool> LogRolls;
        internal static ConfigEntry<bool> BreedingEnabled;
        internal static ConfigEntry<string> BreedingSpecies;
        internal static ConfigEntry<int> BreedingMaxStars;
        /// <summary>
        /// Five rows, for a parents' average of 0 to 4 stars, each holding five comma-separated
        /// percentages.
        /// </summary>
        internal static readonly ConfigEntry<string>[] BreedingRows = new ConfigEntry<string>[5];

        private void Awake()
        {
            // Assigned first so the warnings below, and any patch that logs later, have a logger.
            Log = Logger;
            // Config is bound before either early return, so the entries exist even when no patch
            // is applied.
            BindConfig();

            // Two mods drawing the same star for one creature is not coexisting: when
            // CreatureLevelControl is loaded, we step aside.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(CllcGuid))
            {
                // Returning here leaves `harmony` null, so nothing is patched and nothing needs
                // unpatching.
                Log.LogWarning($"{NAME} {VERSION}: CreatureLevelControl is loaded next to us — no patch applied (its own roll and display would double ours)");
                return;
            }

            // Headless keeps the config but does NOT patch.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                // A null graphics device means the process runs without rendering, for example as
                // a dedicated server.
                Log.LogInfo($"{NAME} {VERSION}: headless — config only, no patch");
                return;
            }

            // Each patch class is listed by type rather than patching the whole assembly, so only
            // the classes named here take effect.
            harmony = new Harmony(GUID);
            // These three spawn patches only raise and lower `Roll.Spawning`; without them
            // `Roll.CharacterAwake` would never roll and `Roll.CharacterSetLevelKeep` would never
            // act.
            harmony.PatchAll(typeof(Roll.SpawnSystemSpawn));
            harmony.PatchAll(typeof(Roll.CreatureSpawnerSpawn));
            harmony.PatchAll(typeof(Roll.SpawnAreaSpawnOne));
            harmony.PatchAll(typeof(Roll.CharacterAwake));
            harmony.PatchAll(typeof(Roll.CharacterSetLevelKeep));
            harmony.PatchAll(typeof(Offspring.ProcreationMakePregnant));
            harmony.PatchAll(typeof(Offspring.ProcreationProcreate));
            harmony.PatchAll(typeof(Offspring.CharacterSetLevelBreed));
            harmony.PatchAll(typeof(Infusion.CharacterSetLevel));
            harmony.PatchAll(typeof(Infusion.CharacterDamage));
            harmony.PatchAll(typeof(Infusion.CharacterOnDeath));
            harmony.PatchAll(typeof(Display.LevelVisualization));
            harmony.PatchAll(typeof(Display.HudShow));
            harmony.PatchAll(typeof(Display.HudUpdate));

            Log.LogInfo($"{NAME} {VERSION} loaded");
        }

        private void OnDestroy()
        {
            // `harmony` is null when `Awake` stepped aside for CreatureLevelControl or a headless
            // run.
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Wraps a description and an optional value range, and marks the entry admin-only through
        /// the configuration manager attributes.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private void BindConfig()
        {
            // World levels in the default preset:
            //   0 boss        10  2  0   0  0     3 boss   22 10 3  0.5 0.3
            //   1 boss        15  5  1   0  0     4 boss   25 12 5  1   0.5
            //   2 bosses      18  8  2  0.3 0
            //   5 & 6 bosses  30  15 8  3   1
            // The ceiling itself is one number in Levels / MaxStars.
            MaxStars = Config.Bind("Levels", "Maximum stars", 2,
                Admin("Natural creatures never roll more stars than this (0-5). The Reef: 2 today, 5 once ReefLevels is proven.",
                    new AcceptableValueRange<int>(0, 5)));
            // Example for world level 2 ("18,8,2,0.3,0"): `DrawStars` sums from five stars down,
            // giving thresholds 0, 0.3, 2.3, 10.3 and 28.3, so a roll of 28.3 or more is 0 stars
            // (71.7 %). With `MaxStars` at 2, the 3- and 4-star results are clamped to 2, which
            // makes 2 stars 10.3 %.
            string[] DefaultChances =
            {
                "10,2,0,0,0", "15,5,1,0,0", "18,8,2,0.3,0", "22,10,3,0.5,0.3", "25,12,5,1,0.5", "30,15,8,3,1",
            };
            for (int i = 0; i < 6; i++)
            {
                // These entries carry no value range; `Roll.Parse` turns a missing or unreadable
                // part into 0.
                StarChances[i] = Config.Bind("Levels", "Chances for stars at world level " + i,
                    DefaultChances[i],
                    Admin($"Percentages for 1, 2, 3, 4 and 5 stars at world level {i} (= number of bosses defeated among the first six; 6 uses this row too). The rest is 0 stars."));
            }
            SizePerStar = Config.Bind("Levels", "Creature size increase per star", 0.1f,
                Admin("Creature scale grows by this fraction per star (0.10 = +10 % per star).",
                    new AcceptableValueRange<float>(0f, 1f)));
            SizeInDungeons = Config.Bind("Levels", "Increase creature size in dungeons", false,
                Admin("true = the size increase also applies inside dungeons (y >= 4500), where big creatures get stuck."));

            InfusionsEnabled = Config.Bind("Infusions", "Enabled", true,
                Admin("Creatures with at least one star can roll an elemental infusion."));
            // This order fixes which infusion each index of `InfusionChance` stands for.
            string[] Names = { "Fire", "Frost", "Poison", "Lightning", "Spirit", "Chaos" };
            // Per-infusion percentages, each multiplied by the per-star multiplier.
            float[] InfusionDefaults = { 7f, 7f, 4f, 3f, 1.75f, 1.25f };
            for (int i = 0; i < 6; i++)
            {
                InfusionChance[i] = Config.Bind("Infusions", "Chance for " + Names[i], InfusionDefaults[i],
                    Admin($"Percent chance of a {Names[i]} infusion, multiplied by the per-star multiplier.",
                        new AcceptableValueRange<float>(0f, 100f)));
            }
            InfusionPerStar = Config.Bind("Infusions", "Multiplier per star", "0,0.3,0.6,1,1.3,1.6",
                Admin("Multiplier applied to every infusion chance for 0, 1, 2, 3, 4 and 5 stars."));
            // Plain description without `Admin`, so this entry is not admin-only; the same holds
            // for `TintBrightness` and `LogRolls`.
            InfusionInName = Config.Bind("Infusions", "Add the infusion to the name", true,
                "Shows 'Fire-Infused Greydwarf' in the enemy nameplate. Client-side.");
            // How BRIGHT the elemental tint is: 1 runs the emission at full strength and a lit
            // model reads as a flat colour.
            TintBrightness = Config.Bind("Infusions", "Tint brightness", 0.3f,
                new ConfigDescription(
                    "Multiplier on the infusion tint colour applied to the creature (1 = full emission, " +
                    "the model reads as a flat colour — bench S030). Client-side.",
                    new AcceptableValueRange<float>(0f, 4f)));

            BreedingEnabled = Config.Bind("Breeding", "Enabled", true,
                Admin("true = a tamed creature's newborn is born with stars DRAWN around its parents' (fewer, the same, or more) instead of inheriting its mother's level."));
            // Default list comes from `Offspring.DefaultSpecies`; a species missing from the list
            // breeds as in the base game, according to the entry's description.
            BreedingSpecies = Config.Bind("Breeding", "Species", Offspring.DefaultSpecies,
                Admin("Newborn prefabs the draw applies to, comma-separated. A species absent from this list breeds vanilla (the newborn inherits its mother's level)."));
            // Every runtime change to the list calls `Offspring.Invalidate`.
            BreedingSpecies.SettingChanged += (s, e) => Offspring.Invalidate();
            // Range 0 to 5, the same ceiling that `MaxStars` allows for natural spawns.
            BreedingMaxStars = Config.Bind("Breeding", "Max stars", 4,
                Admin("Highest number of stars a newborn can ever have. A newborn is also never more than two stars above its best parent.",
                    new AcceptableValueRange<int>(0, 5)));
            // Five rows, matching the size of the `BreedingRows` array; each row is hooked to
            // `Invalidate` just like the species list.
            for (int i = 0; i < 5; i++)
            {
                BreedingRows[i] = Config.Bind("Breeding", "Draw from " + i + "-star parents",
                    Offspring.DefaultRows[i],
                    Admin($"Five percentages, comma-separated, for a newborn whose parents' average is {i} star(s): two fewer, one fewer, the same, one more, two more. They should add up to 100 (they are normalised otherwise). A result below 0 is a 0-star newborn; above the cap or two above the best parent it is clamped."));
                BreedingRows[i].SettingChanged += (s, e) => Offspring.Invalidate();
            }
            // Read in `Roll.RollOne` after each roll, which logs the prefab, world level, stars
            // and infusion name.
            LogRolls = Config.Bind("Debug", "Log rolls", false,
                "Logs one line per creature rolled by this client: prefab, world level, stars, infusion. Client-side.");
        }
    }
}
