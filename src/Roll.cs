using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ReefLevels
{
    // The roll runs on every spawn of a non-player, non-tamed, non-boss creature, once: a
    // creature that already carries our roll is never rolled again.
    //
    // CLLC decides the same stars for the same creature. A creature that already carries its
    // effect or infusion keys is skipped, so a mod that still owns the stars is not steered.
    internal static class Roll
    {
        /// <summary>
        /// The keys live on the creature's ZDO, so they travel with it across owners and reloads;
        /// changing the strings makes every existing creature look unrolled.
        /// </summary>
        internal const string KeyRolled = "ReefLevels.rolled";
        internal const string KeyInfusion = "ReefLevels.infusion";
        internal const string KeyLevel = "ReefLevels.level";
        /// <summary>
        /// These are the keys CreatureLevelControl writes; their presence alone is enough to leave
        /// a creature untouched.
        /// </summary>
        internal const string CllcEffect = "CL&LC effect";
        internal const string CllcInfusion = "CL&LC infusion";

        // A nested count of the spawn calls patched below: the roll and the kept level only
        // act while a spawn is running.
        internal static int Spawning;

        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen",
        };

        /// <summary>
        /// Counts each defeated boss key once, so the result is 0 to 6; with no ZoneSystem yet it
        /// is 0, which picks the lowest row.
        /// </summary>
        internal static int WorldLevel()
        {
            ZoneSystem Zone = ZoneSystem.instance;
            if (Zone == null) return 0;
            int Defeated = 0;
            foreach (string Key in BossKeys)
            {
                if (Zone.GetGlobalKey(Key)) Defeated++;
            }
            return Defeated;
        }

        // Locale-independent parse: "0.3" stays 0.3 under a comma-decimal locale.
        internal static float[] Parse(string S, int Count)
        {
            float[] Values = new float[Count];
            // A null setting parses as empty, and missing or unreadable parts stay 0, so "10,2"
            // reads as 10,2,0,0,0 and never throws.
            string[] Parts = (S ?? "").Split(',');
            for (int I = 0; I < Count && I < Parts.Length; I++)
            {
                float V;
                Values[I] = float.TryParse(Parts[I].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out V) ? V : 0f;
            }
            return Values;
        }

        // The chances of one world level in percent: the rest up to 100 is 0 stars,
        // and the result is clamped to MaxStars.
        internal static int DrawStars(int WorldLevel)
        {
            int Row = Mathf.Clamp(WorldLevel, 0, 5);
            float[] Chances = Parse(ReefLevelsPlugin.StarChances[Row].Value, 5);
            // R lies in [0, 100). Chances are accumulated from 5 stars down, so with row
            // "10,2,0,0,0" a roll below 2 gives 2 stars, below 12 gives 1, otherwise 0. Rows
            // summing above 100 leave the lowest stars short.
            float R = UnityEngine.Random.value * 100f;
            float Acc = 0f;
            int Stars = 0;
            for (int N = 5; N >= 1; N--)
            {
                Acc += Chances[N - 1];
                if (R < Acc) { Stars = N; break; }
            }
            // The cap applies after the draw, so a rolled 4 with MaxStars 2 becomes 2 rather than
            // rerolling; the lost odds pile onto the cap.
            return Mathf.Clamp(Stars, 0, ReefLevelsPlugin.MaxStars.Value);
        }

        internal static string PrefabName(Character C)
        {
            string Name = C.gameObject.name;
            // Only an index above 0 strips, so a name that starts with "(Clone)" is kept whole.
            int I = Name.IndexOf("(Clone)", StringComparison.Ordinal);
            return I > 0 ? Name.Substring(0, I) : Name;
        }

        private static void RollOne(Character C, ZDO Zdo)
        {
            int Level = WorldLevel();
            int Stars = DrawStars(Level);
            int Infused = Infusion.Draw(Stars);
            // The fixed level is claimed BEFORE we set it, so the next owner keeps it instead
            // of re-rolling.
            Zdo.Set(KeyInfusion, Infused);
            // Level is stars + 1, so 0 stars is level 1; the SetLevel prefix only honours a stored
            // level of at least 1.
            Zdo.Set(KeyLevel, Stars + 1);
            Zdo.Set(KeyRolled, 1);
            // This call passes through CharacterSetLevelKeep, which already sees the stored level
            // and leaves it unchanged.
            C.SetLevel(Stars + 1);
            if (ReefLevelsPlugin.LogRolls.Value)
                ReefLevelsPlugin.Log.LogInfo($"ReefLevels: {PrefabName(C)} wl={Level} stars={Stars} infusion={Infusion.Names[Infused]}");
        }

        // ---- spawn recognition: vanilla. ----------------------------------

        [HarmonyPatch(typeof(SpawnSystem), "Spawn",
            new[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) })]
        internal static class SpawnSystemSpawn
        {
            // Prefix and finalizer pair up so nested spawns count correctly; the finalizer also
            // runs when a spawn throws, so the count never stays raised.
            static void Prefix() { Spawning++; }
            static void Finalizer() { Spawning--; }
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn", new Type[0])]
        internal static class CreatureSpawnerSpawn
        {
            static void Prefix() { Spawning++; }
            static void Finalizer() { Spawning--; }
        }

        [HarmonyPatch(typeof(SpawnArea), "SpawnOne", new Type[0])]
        internal static class SpawnAreaSpawnOne
        {
            static void Prefix() { Spawning++; }
            static void Finalizer() { Spawning--; }
        }

        // ---- the roll, and the level it must fix. -------------------------

        [HarmonyPatch(typeof(Character), "Awake", new Type[0])]
        internal static class CharacterAwake
        {
            static void Postfix(Character __instance)
            {
                try
                {
                    // Players are skipped before any ZDO access, and an invalid view returns early
                    // because it has no ZDO to read or write.
                    if (__instance.IsPlayer()) return;
                    ZNetView Nv = Infusion.NView(__instance);
                    if (Nv == null || !Nv.IsValid()) return;
                    ZDO Zdo = Nv.GetZDO();
                    // Only the owner rolls, during a spawn, and never a tamed creature, a boss,
                    // or one that already carries a roll of ours or CLLC's.
                    if (Spawning > 0 && Nv.IsOwner() && !__instance.IsTamed() && !__instance.IsBoss()
                        && Zdo.GetInt(KeyRolled, -1) == -1
                        && Zdo.GetInt(CllcEffect, -1) == -1
                        && Zdo.GetInt(CllcInfusion, -1) == -1)
                    {
                        RollOne(__instance, Zdo);
                    }
                    // A creature that already carries an infusion keeps its tint — re-applied on
                    // every Awake (Infusion.ApplyTint).
                    Infusion.ApplyTint(__instance);
                }
                catch (Exception E)
                {
                    // Swallowed so one bad creature cannot break Character.Awake for the rest of
                    // the game.
                    ReefLevelsPlugin.Log.LogWarning($"Character.Awake: {E.GetType().Name}: {E.Message}");
                }
            }
        }

        // A SetLevel during a spawn keeps the rolled level stored in the ZDO.
        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel), new[] { typeof(int) })]
        internal static class CharacterSetLevelKeep
        {
            static void Prefix(Character __instance, ref int level)
            {
                try
                {
                    // Outside a spawn every level change is left alone, so taming, breeding or
                    // commands can still set a level.
                    if (Spawning <= 0 || __instance.IsPlayer()) return;
                    ZNetView Nv = Infusion.NView(__instance);
                    if (Nv == null || !Nv.IsValid()) return;
                    int Fixed = Nv.GetZDO().GetInt(KeyLevel, -1);
                    // Any other level a spawner tries to set during the spawn is replaced by the
                    // rolled one; a creature with no stored level keeps what it was given.
                    if (Fixed >= 1 && level != Fixed) level = Fixed;
                }
                catch (Exception E)
                {
                    ReefLevelsPlugin.Log.LogWarning($"Character.SetLevel(keep): {E.GetType().Name}: {E.Message}");
                }
            }
        }
    }
}
