/*
 * Checks two visible effects of rolled stars. The first is creature size, which grows per star,
 * and at the height the test uses for dungeons grows only when SizeInDungeons is on. The second is
 * enemy nameplates: each holds one star row per level and shows only the creature's own row, and
 * the infusion goes into the name only while InfusionInName is on.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace ReefLevels.Tests
{
    public class DisplayTests : World
    {
        [Theory]
        [InlineData(100f, false, 1.75f)]
        [InlineData(4500f, false, 1f)]
        [InlineData(4500f, true, 1.75f)]
        public void A_starred_creature_grows_per_star_but_in_dungeons_only_when_set(float y, bool inDungeons, float scale)
        {
            ReefLevelsPlugin.MaxStars.Value = 5;
            ReefLevelsPlugin.StarChances[0].Value = "0,0,100,0,0";
            // Three stars from the row's third entry at 0.25 each give the expected 1 + 3 × 0.25 =
            // 1.75.
            ReefLevelsPlugin.SizePerStar.Value = 0.25f;
            ReefLevelsPlugin.SizeInDungeons.Value = inDungeons;

            Character c = Spawn("Greydwarf", at: new Vector3(0f, y, 0f));

            Assert.Equal(scale, c.transform.localScale.x, 3);
            Assert.Equal(3, c.GetComponent<LevelEffects>().m_levelSetups.Count);
        }

        [Fact]
        public void A_nameplate_gains_star_rows_once_shows_the_creatures_row_and_the_infusion_in_the_name_once()
        {
            Player.m_localPlayer = (Player)Make("Player");
            EnemyHud hud = Host<EnemyHud>();
            Loaded("Troll", Infusion.Fire, new Vector3(3f, 0f, 0f)).SetLevel(6);
            Frames.Run(3, 0.1f);
            // Switched off only after the fire troll's plate is built, so that plate keeps the
            // prefix while the frost troll's plate reads just "Troll".
            ReefLevelsPlugin.InfusionInName.Value = false;
            Loaded("Troll", Infusion.Frost, new Vector3(0f, 0f, 3f));
            Frames.Run(1, 0.1f);

            Transform[] plates = Enumerable.Range(0, hud.transform.childCount).Select(hud.transform.GetChild)
                .Where(t => t.gameObject.activeSelf).ToArray();
            Transform plate = plates[0];
            string[] rows = Enumerable.Range(0, plate.childCount).Select(i => plate.GetChild(i).gameObject.name).ToArray();
            // Sorting makes the check independent of the order in which the rows were added; level
            // 6 is five stars, so that row must hold five children.
            Assert.Equal(new[] { "Name", "level_2", "level_3", "level_4", "level_5", "level_6", "level_7" }, rows.OrderBy(r => r, System.StringComparer.Ordinal));
            Assert.Equal(new[] { "level_6" }, Enumerable.Range(0, plate.childCount).Select(plate.GetChild)
                .Where(r => r.gameObject.name.StartsWith("level_") && r.gameObject.activeSelf).Select(r => r.gameObject.name));
            Assert.Equal(5, plate.Find("level_6").childCount);
            Assert.Equal("Fire-Infused Troll", plate.Find("Name").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("Troll", plates[1].Find("Name").GetComponent<TextMeshProUGUI>().text);
        }
    }
}
