/*
 * Rolls the star level of newborns of configured species from both parents' stars and per-average
 * weight rows. The MakePregnant postfix finds the highest-level tamed partner in range and stores
 * its level in the mother's ZDO. The Procreate prefix loads that level and the mother into
 * statics, and the finalizer clears them. Only between those two does the SetLevel prefix replace
 * a newborn's level, marking its ZDO so the roll happens once and storing the result under
 * Roll.KeyLevel. Species and rows are parsed lazily and cached until Invalidate.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReefLevels
{
    internal static class Offspring
    {
        /// <summary>
        /// KeyBred is a ZDO key that marks a newborn whose level was already rolled.
        /// </summary>
        internal const string KeyBred = "ReefLevels.bred";
        /// <summary>
        /// KeySire is a ZDO key holding, on the mother, the partner's level, or -1 when no partner
        /// was found.
        /// </summary>
        internal const string KeySire = "ReefLevels.sire";
        /// <summary>
        /// Uses the comma-separated form that Species() parses.
        /// </summary>
        internal const string DefaultSpecies = "Boar_piggy,Wolf_cub,Lox_calf,Hen_chick,Asksvin_hatchling";

        // Default weights per parental average (stars 0..4), each summing to
        // exactly 100.
        // Columns: -2, -1, 0, +1, +2 versus (mother stars + sire stars)/2.
        internal static readonly string[] DefaultRows = {
            "0,0,80,19,1",
            "0,40,40,19,1",
            "5,35,40,19,1",
            "5,20,56,19,0",
            "10,30,60,0,0" };

        /// <summary>
        /// Built lazily from BreedingSpecies; null means the setting must be read again.
        /// </summary>
        private static HashSet<string> species;
        /// <summary>
        /// Filled one row at a time by Row, indexed by the parental average 0..4.
        /// </summary>
        private static float[][] rows;    // normalized, computed once
        /// <summary>
        /// Set only between Procreate's prefix and finalizer; outside that window the SetLevel prefix
        /// does nothing.
        /// </summary>
        private static Character mother;

        /// <summary>
        /// Call this after config changes; the next Row or Species call rebuilds from the current
        /// values.
        /// </summary>
        internal static void Invalidate() { species = null; rows = null; }

        // Normalized float[5] row for parental average 0..4. Falls back per
        // row to the default on a bad config value, then normalizes.
        private static float[] Row(int a)
        {
            if (rows == null) rows = new float[5][];
            // Averages above 4 use row 4, and negative averages use row 0.
            a = Math.Max(0, Math.Min(4, a));
            if (rows[a] != null) return rows[a];
            float[] f = Roll.Parse(ReefLevelsPlugin.BreedingRows[a].Value, 5) ?? Roll.Parse(DefaultRows[a], 5);
            float sum = 0f;
            // Negative weights count as zero, and an all-zero row becomes a certain draw of 0. The
            // remaining weights are scaled to sum to 100: "0,0,40,10,0" sums to 50 and becomes 0,
            // 0, 80, 20, 0.
            for (int i = 0; i < 5; i++) { if (f[i] < 0f) f[i] = 0f; sum += f[i]; }
            if (sum <= 0f) { f = new float[] { 0f, 0f, 100f, 0f, 0f }; sum = 100f; }
            for (int i = 0; i < 5; i++) f[i] = f[i] * 100f / sum;
            rows[a] = f;
            return f;
        }

        private static HashSet<string> Species()
        {
            if (species != null) return species;
            // Names match case-insensitively. Entries are trimmed and blanks dropped, so a null or
            // empty setting gives an empty set and no newborn is rolled.
            species = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in (ReefLevelsPlugin.BreedingSpecies.Value ?? "").Split(','))
            {
                string n = s.Trim();
                if (n.Length > 0) species.Add(n);
            }
            return species;
        }

        // MakePregnant postfix (owner only): Procreation.m_character is the
        // mother — record the highest level of a matching tamed partner in
        // range for Procreate.
        private static int sireLevel = -1;
        /// <summary>
        /// Delegates over Procreation's private fields, shared by both procreation patches.
        /// </summary>
        private static readonly AccessTools.FieldRef<Procreation, Character> motherRef =
            AccessTools.FieldRefAccess<Procreation, Character>("m_character");
        private static readonly AccessTools.FieldRef<Procreation, ZNetView> nviewRef =
            AccessTools.FieldRefAccess<Procreation, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Procreation, GameObject> myPrefabRef =
            AccessTools.FieldRefAccess<Procreation, GameObject>("m_myPrefab");

        [HarmonyPatch(typeof(Procreation), "MakePregnant")]
        internal static class ProcreationMakePregnant
        {
            private static void Postfix(Procreation __instance)
            {
                try
                {
                    if (!ReefLevelsPlugin.BreedingEnabled.Value || __instance == null) return;
                    Character mother = motherRef(__instance);
                    ZNetView nv = nviewRef(__instance);
                    // Only the owner of the Procreation's view records the sire.
                    if (mother == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    // The sire's prefab name must match m_seperatePartner, else
                    // m_myPrefab, else the mother's.
                    GameObject sirePrefab = __instance.m_seperatePartner != null ? __instance.m_seperatePartner : myPrefabRef(__instance);
                    // When the Procreation has no prefab set, the mother's own prefab name is
                    // matched.
                    string sireName = sirePrefab != null ? sirePrefab.name : Roll.PrefabName(mother);
                    float range = __instance.m_partnerCheckRange;
                    int best = -1;
                    // Scans every loaded character. A partner must be tamed, not the mother, have
                    // an exactly matching prefab name and be within m_partnerCheckRange of the
                    // mother. best stays -1 when no character qualifies.
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c == mother || !c.IsTamed()) continue;
                        if (!string.Equals(Roll.PrefabName(c), sireName, StringComparison.Ordinal)) continue;
                        if (Vector3.Distance(c.transform.position, mother.transform.position) > range) continue;
                        if (c.GetLevel() > best) best = c.GetLevel();
                    }
                    // Kept on the mother's ZDO, where the Procreate prefix reads it back.
                    nv.GetZDO().Set(KeySire, best);
                    // Levels are logged as stars, which are level minus 1.
                    if (ReefLevelsPlugin.LogRolls.Value)
                        ReefLevelsPlugin.Log.LogInfo("ReefLevels: " + Roll.PrefabName(mother) + " pregnant, mother " + (mother.GetLevel() - 1)
                            + " star(s), sire " + (best > 0 ? (best - 1) + " star(s)" : "not found"));
                }
                catch (Exception e) { ReefLevelsPlugin.Log.LogWarning("Procreation.MakePregnant(sire): " + e.GetType().Name + ": " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        internal static class ProcreationProcreate
        {
            private static void Prefix(Procreation __instance)
            {
                try
                {
                    // Reset first, so a non-owner or failed Procreate leaves the SetLevel prefix
                    // inert.
                    mother = null; sireLevel = -1;
                    if (__instance == null) return;
                    ZNetView nv = nviewRef(__instance);
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    mother = motherRef(__instance);
                    // This is -1 when MakePregnant recorded nothing for this mother.
                    sireLevel = nv.GetZDO().GetInt(KeySire, -1);
                }
                catch (Exception e) { mother = null; ReefLevelsPlugin.Log.LogWarning("Procreation.Procreate(prefix): " + e.GetType().Name + ": " + e.Message); }
            }

            /// <summary>
            /// Cleared, even when Procreate throws, so SetLevel calls outside Procreate are ignored.
            /// </summary>
            private static void Finalizer() { mother = null; sireLevel = -1; }
        }

        // Rolls the newborn's level. Runs only inside Procreate on the owner's
        // instance when the newborn is not the mother.
        [HarmonyPatch(typeof(Character), "SetLevel", new Type[] { typeof(int) })]
        internal static class CharacterSetLevelBreed
        {
            private static void Prefix(Character __instance, ref int level)
            {
                try
                {
                    // Outside the Procreate window, mother is null and every SetLevel passes
                    // through unchanged.
                    if (mother == null) return;
                    if (!ReefLevelsPlugin.BreedingEnabled.Value) return;
                    // The mother's own SetLevel calls, players and bosses are excluded. Any other
                    // character set up during the window can be rolled if its species is listed.
                    if (__instance == null || __instance == mother || __instance.IsPlayer() || __instance.IsBoss()) return;
                    ZNetView nv = Infusion.NView(__instance);
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    ZDO z = nv.GetZDO();
                    if (z == null || z.GetInt(KeyBred, -1) != -1) return;   // already rolled
                    string name = Roll.PrefabName(__instance);
                    if (!Species().Contains(name)) return;
                    // Marked before rolling, so any later SetLevel on this creature keeps the
                    // level it is given.
                    z.Set(KeyBred, 1);

                    // Levels are 1-based, so stars are level - 1, with a floor of 0. A sireLevel
                    // of 0 or -1 counts as no sire.
                    int m = Math.Max(0, mother.GetLevel() - 1);
                    int s = sireLevel > 0 ? sireLevel - 1 : m;          // no sire found: the mother's star
                    int a = (m + s) / 2;                                // floor
                    // The cap is at most two stars above the better parent and never above
                    // BreedingMaxStars.
                    int cap = Math.Min(ReefLevelsPlugin.BreedingMaxStars.Value, Math.Max(m, s) + 2);
                    float[] row = Row(a);
                    // The roll walks the cumulative row, and column i means a draw of i - 2. Take
                    // a mother at level 3 (2 stars) and a sire at level 2 (1 star): a = 1 and the
                    // row is 0,40,40,19,1. A roll of 35 lands in column 1 (draw -1, 0 stars); a
                    // roll of 85 lands in column 3 (draw +1, 2 stars). A roll past every sum
                    // leaves the draw at 0.
                    float roll = UnityEngine.Random.value * 100f, acc = 0f;
                    int draw = 0;
                    for (int i = 0; i < 5; i++)
                    {
                        acc += row[i];
                        if (roll < acc) { draw = i - 2; break; }
                    }
                    // Clamped to 0..cap, then turned back into a 1-based level that the original
                    // SetLevel applies through the ref parameter.
                    int star = Math.Max(0, Math.Min(cap, a + draw));
                    level = star + 1;
                    z.Set(Roll.KeyLevel, level);
                    if (ReefLevelsPlugin.LogRolls.Value)
                        ReefLevelsPlugin.Log.LogInfo("ReefLevels: " + name + " born at " + star + " star(s) (parents " + m + "/" + (sireLevel > 0 ? s.ToString() : "?") + ", base " + a + ", draw " + (draw >= 0 ? "+" : "") + draw + ", top " + cap
                        + ", row " + row[0].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "/" + row[1].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "/" + row[2].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "/" + row[3].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "/" + row[4].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ")");
                }
                catch (Exception e) { ReefLevelsPlugin.Log.LogWarning("Character.SetLevel(breed): " + e.GetType().Name + ": " + e.Message); }
            }
        }
    }
}
