/*
 * Changes how creatures above the usual star range are drawn, through Harmony patches that share
 * reflected EnemyHud fields. The level-visualization prefix pads the creature's m_levelSetups list
 * before the original runs, and its postfix then enlarges the creature per star. ShowHud's postfix
 * gives a health bar hidden star rows level_4 to level_7, copied from its level_3 row, the first
 * time it finds them missing. UpdateHuds' postfix runs each update: it switches on the row that
 * matches the creature's level and puts the infusion name in front of the creature's name. Each
 * patch catches and logs its own exceptions, so a failure only skips that change.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace ReefLevels
{
    // Harmony patches that only change what is drawn:
    //  1. LevelVisualization: pads m_levelSetups for levels beyond the list
    //     and scales the creature per star.
    //  2. HudShow/HudUpdate: health-bar star rows (level 7, with 6 stars, is the top row)
    //     and the infusion name prefix.
    internal static class Display
    {
        /// <summary>
        /// A private dictionary of EnemyHud, read through reflection and cast to IDictionary keyed
        /// by Character with HudData values. Both HUD patches rely on that shape.
        /// </summary>
        private static readonly FieldInfo hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// HudData is a nested type, so its m_gui and m_name fields are resolved from the Type
        /// found here rather than from a compile-time reference.
        /// </summary>
        private static readonly Type hudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
        private static readonly FieldInfo guiField = AccessTools.Field(hudDataType, "m_gui");
        private static readonly FieldInfo nameField = AccessTools.Field(hudDataType, "m_name");

        [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization", new Type[] { typeof(int) })]
        internal static class LevelVisualization
        {
            private static void Prefix(LevelEffects __instance, int level)
            {
                try
                {
                    var setups = __instance.m_levelSetups;
                    // A missing or empty list has no entry to copy, so it is left alone. Otherwise
                    // the last entry is appended until the list holds level - 1 entries: level 6
                    // with 2 entries gets 3 more copies of the last one. The padding stays on the
                    // component's list.
                    if (setups == null || setups.Count == 0) return;
                    while (setups.Count < level - 1) setups.Add(setups[setups.Count - 1]);
                }
                catch (Exception e) { ReefLevelsPlugin.Log.LogWarning("SetupLevelVisualization: " + e.GetType().Name + ": " + e.Message); }
            }

            private static void Postfix(LevelEffects __instance, int level)
            {
                try
                {
                    var setups = __instance.m_levelSetups;
                    // Levels of 1 and below get no scaling. The length check skips creatures whose
                    // list the prefix could not pad.
                    if (level <= 1 || setups == null || setups.Count < level - 1) return;
                    float per = ReefLevelsPlugin.SizePerStar.Value;
                    if (per <= 0f) return;
                    // Creatures at height 4500 or above keep their size unless SizeInDungeons is
                    // on.
                    if (__instance.transform.position.y >= 4500f && !ReefLevelsPlugin.SizeInDungeons.Value) return;
                    // Multiplies the current scale, so with SizePerStar 0.1 a level 4 creature is
                    // scaled by 1 + 0.1 * 3 = 1.3.
                    __instance.transform.localScale *= 1f + per * (level - 1);
                }
                catch (Exception e) { ReefLevelsPlugin.Log.LogWarning("SetupLevelVisualization: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "ShowHud", new Type[] { typeof(Character), typeof(bool) })]
        internal static class HudShow
        {
            private static void Postfix(EnemyHud __instance, Character c)
            {
                try
                {
                    var huds = hudsField.GetValue(__instance) as IDictionary;
                    if (huds == null || c == null) return;
                    object hud = huds[c];
                    if (hud == null) return;
                    var gui = guiField.GetValue(hud) as GameObject;
                    // A level_4 child means the extra rows were already built for this bar, so
                    // later ShowHud calls for the same HUD add nothing.
                    if (gui == null || gui.transform.Find("level_4") != null) return;
                    Transform star3 = gui.transform.Find("level_3");
                    // The level_3 row is the template. It needs at least one child, because its
                    // first child is copied as the star image.
                    if (star3 == null || star3.childCount == 0) return;
                    for (int n = 4; n <= 7; n++)
                    {
                        // Each clone starts inactive; HudUpdate turns on the one that matches the
                        // creature's level.
                        GameObject row = UnityEngine.Object.Instantiate(star3.gameObject, star3.parent);
                        row.name = "level_" + n;
                        row.SetActive(false);
                        GameObject star = row.transform.GetChild(0).gameObject;
                        // The clone already carries the level_3 row's children, and stars k =
                        // 3..n-1 are added to it, five per line at 16-unit spacing. k = 3 sits at
                        // x 24, y 0, and k = 6 wraps to x -8, y -16, so row level_7 gains four
                        // stars.
                        for (int k = 3; k <= n - 1; k++)
                            UnityEngine.Object.Instantiate(star, row.transform).transform.localPosition =
                                new Vector3(16f * ((k - 1) % 5) - 8f, ((k - 1) / 5) * -16f, 0);
                    }
                }
                catch (Exception e) { ReefLevelsPlugin.Log.LogWarning("EnemyHud.ShowHud: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds", new Type[] { typeof(Player), typeof(Sadle), typeof(float) })]
        internal static class HudUpdate
        {
            private static void Postfix(EnemyHud __instance)
            {
                try
                {
                    var huds = hudsField.GetValue(__instance) as IDictionary;
                    if (huds == null) return;
                    bool showInfusion = ReefLevelsPlugin.InfusionInName.Value;
                    foreach (DictionaryEntry entry in huds)
                    {
                        var c = entry.Key as Character;
                        object hud = entry.Value;
                        if (c == null || hud == null) continue;
                        var gui = guiField.GetValue(hud) as GameObject;
                        // Inactive bars are skipped, so rows and names change only on HUDs that
                        // are currently shown.
                        if (gui == null || !gui.activeSelf) continue;
                        int lvl = c.GetLevel();
                        if (lvl >= 4)
                        {
                            // Levels above 7 share the level_7 row. A bar that ShowHud did not
                            // extend has no such row and is skipped.
                            Transform row = gui.transform.Find("level_" + Mathf.Min(lvl, 7));
                            if (row != null && !row.gameObject.activeSelf) row.gameObject.SetActive(true);
                        }
                        if (!showInfusion) continue;
                        // Of returns None when the creature's view is missing or invalid, or when
                        // the stored value is out of range.
                        int inf = Infusion.Of(c);
                        if (inf == Infusion.None) continue;
                        var label = nameField.GetValue(hud) as TextMeshProUGUI;
                        if (label == null) continue;
                        string prefix = Infusion.Names[inf] + "-Infused ";
                        // The ordinal prefix check keeps repeated updates from stacking the
                        // prefix: for Fire, "Fire-Infused " is added once in front of the existing
                        // name.
                        if (!label.text.StartsWith(prefix, StringComparison.Ordinal))
                            label.text = prefix + label.text;
                    }
                }
                catch (Exception e) { ReefLevelsPlugin.Log.LogWarning("EnemyHud.UpdateHuds: " + e.GetType().Name + ": " + e.Message); }
            }
        }
    }
}
