/*
 * Loads the plugin as the host does and checks the config file, which holds all default settings,
 * and the patches, one applied class per HarmonyPatch-marked type, all removed when the plugin is
 * destroyed. With CreatureLevelControl present or no graphics device, the config is still written
 * but nothing is patched.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace ReefLevels.Tests
{
    public class PluginTests : World
    {
        public PluginTests() : base(load: false) { }

        /// <summary>
        /// Declaring types of each prefix and postfix under the plugin's GUID, deduplicated and
        /// sorted by name so they compare with the marked types.
        /// </summary>
        private static Type[] Applied() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes)).Where(p => p.owner == ReefLevelsPlugin.GUID)
            .Select(p => p.PatchMethod.DeclaringType).Distinct().OrderBy(t => t.FullName).ToArray();

        [Fact]
        public void Loading_writes_every_setting_and_applies_every_patch_until_the_plugin_is_destroyed()
        {
            Plugin = Chainloader.LoadPlugin<ReefLevelsPlugin>();

            // Keeps only setting lines by skipping blanks, comments and section headers.
            string[] settings = File.ReadAllLines(ConfigPath).Where(l => l.Length > 0 && l[0] != '#' && l[0] != '[').ToArray();
            Assert.Equal(28, settings.Length);
            Assert.Contains("Draw from 4-star parents = 10,30,60,0,0", settings);
            Type[] patches = typeof(ReefLevelsPlugin).Assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(HarmonyPatch), false)).OrderBy(t => t.FullName).ToArray();
            Assert.Equal(14, patches.Length);
            Assert.Equal(patches, Applied());

            Object.Destroy(Plugin);
            Assert.Empty(Applied());
        }

        [Theory]
        [InlineData("CreatureLevelControl")]
        [InlineData("headless")]
        public void With_CreatureLevelControl_or_headless_the_config_is_written_and_nothing_patched(string reason)
        {
            if (reason == "headless") SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            else Chainloader.PluginInfos[ReefLevelsPlugin.CllcGuid] = new PluginInfo();

            Plugin = Chainloader.LoadPlugin<ReefLevelsPlugin>();

            Assert.Empty(Applied());
            Assert.Contains("Log rolls = False", File.ReadAllText(ConfigPath));
        }
    }
}
