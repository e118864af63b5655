/*
 * Checks the star roll. That means the world level counted from defeated bosses, the walk through
 * a row of per-star chances, culture-independent row parsing, and that spawns by each of the three
 * paths store and log their drawn level. It also checks that creatures excluded from the roll keep
 * their given level.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace ReefLevels.Tests
{
    public class RollTests : World
    {
        /// <summary>
        /// All six set yield world level 6; other defeated_ keys do not count.
        /// </summary>
        private static readonly string[] BossKeys =
            { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" };

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void A_spawned_creature_keeps_the_stars_drawn_from_its_world_levels_row(int path)
        {
            ReefLevelsPlugin.MaxStars.Value = 5;
            ReefLevelsPlugin.LogRolls.Value = true;
            ReefLevelsPlugin.StarChances[2].Value = "0,0,100,0,0";
            // Two bosses give world level 2, hence row 2; its third entry at 100 gives 3 stars, so
            // a creature asked for at level 1 ends at level 4.
            ZoneSystem.instance.SetGlobalKey(BossKeys[0]);
            ZoneSystem.instance.SetGlobalKey(BossKeys[4]);
            Character c = null;

            string log = Captured(() => c = Spawn("Greydwarf", path, level: 1));

            Assert.Equal(4, c.GetLevel());
            Assert.Equal(4, Zdo(c).GetInt(Roll.KeyLevel, -1));
            Assert.Single(log.Split('\n'), l => l.Contains("Greydwarf wl=2 stars=3"));
        }

        [Fact]
        public void The_draw_walks_the_row_from_five_stars_down_and_is_capped_after()
        {
            ReefLevelsPlugin.MaxStars.Value = 5;
            // The walk starts at five stars, so of two entries at 100 the second is hit first and
            // gives 2; a later 5-star hit is cut to MaxStars 2.
            ReefLevelsPlugin.StarChances[0].Value = "100,100,0,0,0";
            Assert.Equal(2, Roll.DrawStars(0));
            ReefLevelsPlugin.StarChances[0].Value = "0,0,0,0,100";
            Assert.Equal(5, Roll.DrawStars(0));
            ReefLevelsPlugin.MaxStars.Value = 2;
            Assert.Equal(2, Roll.DrawStars(0));
            ReefLevelsPlugin.StarChances[0].Value = "0,0,0,0,0";
            Assert.Equal(0, Roll.DrawStars(0));
        }

        [Fact]
        public void The_world_level_counts_defeated_bosses_and_six_reads_the_last_row()
        {
            ZoneSystem.instance.SetGlobalKey("defeated_troll");
            Assert.Equal(0, Roll.WorldLevel());
            foreach (string key in BossKeys) ZoneSystem.instance.SetGlobalKey(key);
            Assert.Equal(6, Roll.WorldLevel());
            ReefLevelsPlugin.StarChances[5].Value = "100,0,0,0,0";
            // Level 6 reads row 5, the last; without a ZoneSystem the world level is 0.
            Assert.Equal(1, Roll.DrawStars(6));
            ZoneSystem.instance = null;
            Assert.Equal(0, Roll.WorldLevel());
        }

        [Fact]
        public void Rows_parse_the_same_under_any_culture_and_unreadable_parts_are_zero()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture uses a decimal comma, so 0.3 parses only if rows are read
            // culture-independently; spaces are ignored, x and the missing tail give 0, and extra
            // parts are dropped.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(new[] { 0.3f, 2f, 0f, 0f, 0f }, Roll.Parse(" 0.3, 2,x", 5)); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal(new float[5], Roll.Parse(null, 5));
            Assert.Equal(new[] { 1f, 2f }, Roll.Parse("1,2,3", 2));
        }

        [Theory]
        [InlineData("player", null)]
        [InlineData("tamed", null)]
        [InlineData("boss", null)]
        [InlineData("another client's", null)]
        [InlineData("outside a spawn", null)]
        [InlineData("outside a spawn, after one that threw", null)]
        [InlineData("rolled", Roll.KeyRolled)]
        [InlineData("CreatureLevelControl's", Roll.CllcEffect)]
        [InlineData("CreatureLevelControl-infused", Roll.CllcInfusion)]
        public void A_creature_that_is_not_to_be_rolled_keeps_the_level_it_is_given(string gate, string zdoKey)
        {
            // If rolled, this row would give level 2 rather than the asserted 3.
            ReefLevelsPlugin.StarChances[0].Value = "100,0,0,0,0";
            string prefab = gate == "player" ? "Player" : gate == "boss" ? "Eikthyr" : "Greydwarf";
            Scene.GetPrefab(prefab).GetComponent<Character>().m_tamed = gate == "tamed";
            Scene.GetPrefab(prefab).GetComponent<ZNetView>().m_ownedHere = gate != "another client's";
            // Written into the ZDO the new creature starts with, marking it as already rolled or
            // as handled by CreatureLevelControl.
            if (zdoKey != null)
            {
                ZNetView.m_initZDO = new ZDO();
                ZNetView.m_initZDO.Set(zdoKey, 0);
            }

            if (gate.EndsWith("threw")) Assert.ThrowsAny<System.Exception>(() => Spawn("no such prefab"));
            Character c = gate.StartsWith("outside") ? Make(prefab) : Spawn(prefab, level: 3);
            if (gate.StartsWith("outside")) c.SetLevel(3);

            Assert.Equal(3, c.GetLevel());
            Assert.Equal(-1, Zdo(c).GetInt(Roll.KeyLevel, -1));
        }
    }
}
