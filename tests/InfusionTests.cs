/*
 * Exercises infusions end to end. It covers which element a draw picks from the per-element
 * chances and per-star multipliers, the tint an infused renderer carries and keeps, how an infused
 * hit is split into its element, and the bursts that poison and chaos creatures give off on death.
 * A test-local Harmony postfix records damage calls for the chaos test.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ReefLevels.Tests
{
    public class InfusionTests : World
    {
        /// <summary>
        /// One star at world level 0, every multiplier 1, and 100 only for the element at its
        /// ConfigOrder index, so each draw yields exactly that element.
        /// </summary>
        private void OnlyInfusion(int element)
        {
            ReefLevelsPlugin.StarChances[0].Value = "100,0,0,0,0";
            ReefLevelsPlugin.InfusionPerStar.Value = "1,1,1,1,1,1";
            for (int i = 0; i < 6; i++) ReefLevelsPlugin.InfusionChance[i].Value = Infusion.ConfigOrder[i] == element ? 100f : 0f;
        }

        [Fact]
        public void An_infused_creature_is_tinted_when_rolled_when_it_wakes_again_and_when_its_level_is_set()
        {
            OnlyInfusion(Infusion.Fire);
            ReefLevelsPlugin.TintBrightness.Value = 2f;
            Character greydwarf = Spawn("Greydwarf"), troll = Spawn("Troll");

            Assert.Equal(Infusion.Fire, Infusion.Of(greydwarf));
            // The greydwarf and troll tints differ, so each has its own expected value; the loaded
            // greydwarf must match the rolled one.
            Assert.Equal("RGBA(2.000, 0.200, 0.000, 1.000)", Tint(greydwarf));
            Assert.Equal("RGBA(1.500, 0.600, 0.500, 1.000)", Tint(troll));
            Assert.Equal("RGBA(2.000, 0.200, 0.000, 1.000)", Tint(Loaded("Greydwarf", Infusion.Fire)));
            // Clearing the property block wipes the tint, so the next assertion shows that
            // SetLevel puts it back.
            troll.GetComponent<Renderer>().SetPropertyBlock(new MaterialPropertyBlock());
            troll.SetLevel(2);
            Assert.Equal("RGBA(1.500, 0.600, 0.500, 1.000)", Tint(troll));
        }

        [Fact]
        public void A_chaos_creature_changes_its_tint_to_a_random_element_every_five_seconds()
        {
            OnlyInfusion(Infusion.Chaos);
            Character c = Spawn("Greydwarf");
            Frames.Run(1, 1f);
            string first = Tint(c);
            // The tint must hold through the next four steps. The loop then advances five at a
            // time; with World's fixed seed, more than one tint must appear and none may be the
            // default Color.
            Frames.Run(4, 1f);
            Assert.Equal(first, Tint(c));
            var seen = new HashSet<string> { first };
            for (int i = 0; i < 6; i++)
            {
                Frames.Run(5, 1f);
                seen.Add(Tint(c));
            }
            Assert.True(seen.Count > 1);
            Assert.DoesNotContain(new Color().ToString(), seen);
        }

        [Fact]
        public void The_infusion_walks_the_chances_in_config_order_scaled_by_the_multiplier_for_the_stars()
        {
            ReefLevelsPlugin.InfusionPerStar.Value = "9,0,1,1,1,2";
            foreach (var chance in ReefLevelsPlugin.InfusionChance) chance.Value = 100f;
            // Neither 0 nor 1 star yields an infusion. At 2 stars, with every chance 100, Fire is
            // picked as the element walked first; zeroing its chance moves the pick to Frost.
            Assert.Equal(Infusion.None, Infusion.Draw(0));
            Assert.Equal(Infusion.None, Infusion.Draw(1));
            Assert.Equal(Infusion.Fire, Infusion.Draw(2));
            ReefLevelsPlugin.InfusionChance[0].Value = 0f;
            Assert.Equal(Infusion.Frost, Infusion.Draw(3));
            foreach (var chance in ReefLevelsPlugin.InfusionChance) chance.Value = 0f;
            // With only the last chance left, at 50, a 7-star draw must give Chaos, and None once
            // InfusionsEnabled is off.
            ReefLevelsPlugin.InfusionChance[5].Value = 50f;
            Assert.Equal(Infusion.Chaos, Infusion.Draw(7));
            ReefLevelsPlugin.InfusionsEnabled.Value = false;
            Assert.Equal(Infusion.None, Infusion.Draw(7));
        }

        [Fact]
        public void An_infused_hit_converts_up_to_a_third_of_the_targets_max_health_into_its_element()
        {
            Character target = Make("Greydwarf");
            HitData hit = Hit(Loaded("Greydwarf", Infusion.Fire), 90f);

            target.Damage(hit);

            // The 90 splits into 49.5 fire and 40.5 plain, so the total is unchanged. The target
            // ends at 60, so it took all 90; from full health that is a maximum of 150, whose
            // third is 50, and 49.5 stays within it.
            Assert.Equal(49.5f, hit.m_damage.m_fire, 3);
            Assert.Equal(40.5f, hit.m_damage.m_damage, 3);
            Assert.Equal(60f, target.GetHealth(), 3);
        }

        [Fact]
        public void Frost_and_lightning_convert_likewise_and_spirit_adds_plain_damage_and_heals()
        {
            HitData frost = Hit(Loaded("Greydwarf", Infusion.Frost), 90f), lightning = Hit(Loaded("Greydwarf", Infusion.Lightning), 90f);
            Make("Greydwarf").Damage(frost);
            Make("Greydwarf").Damage(lightning);
            Assert.Equal(49.5f, frost.m_damage.m_frost, 3);
            Assert.Equal(49.5f, lightning.m_damage.m_lightning, 3);

            Character spirit = Loaded("Greydwarf", Infusion.Spirit);
            spirit.Damage(Hit(Make("Player"), 100f));
            HitData hit = Hit(spirit, 90f);
            Make("Greydwarf").Damage(hit);
            // The spirit attacker is first wounded so it has health to regain; its 90 hit then
            // totals 67.5 (90 × 0.75) and leaves it at 95.
            Assert.Equal(67.5f, hit.GetTotalDamage(), 3);
            Assert.Equal(95f, spirit.GetHealth(), 3);
        }

        [Theory]
        [InlineData("Player")]
        [InlineData("Eikthyr")]
        [InlineData("another client's")]
        [InlineData("infusions off")]
        public void A_hit_by_a_player_a_boss_another_clients_creature_or_with_infusions_off_is_not_converted(string attacker)
        {
            // Edited on the prefab before the attacker is instantiated, so the copy inherits it.
            Scene.GetPrefab("Greydwarf").GetComponent<ZNetView>().m_ownedHere = attacker != "another client's";
            ReefLevelsPlugin.InfusionsEnabled.Value = attacker != "infusions off";
            HitData hit = Hit(Loaded(attacker == "Player" || attacker == "Eikthyr" ? attacker : "Greydwarf", Infusion.Fire), 90f);

            Make("Troll").Damage(hit);

            Assert.Equal(90f, hit.m_damage.m_damage);
        }

        [Theory]
        [InlineData(10f, 110f)]
        [InlineData(40f, 140f)]
        [InlineData(100f, 200f)]
        public void A_poison_creature_bursts_on_death_on_players_within_four_metres_by_their_armor(float armor, float damage)
        {
            var near = (Player)Make("Player", new Vector3(3f, 0f, 0f));
            var far = (Player)Make("Player", new Vector3(4.5f, 0f, 0f));
            // At 3 m the near player is inside the burst, at 4.5 m the far one is not; each row's
            // loss is the armor plus 100 (10 → 110).
            near.m_bodyArmor = far.m_bodyArmor = armor;
            Character troll = Loaded("Troll", Infusion.Poison, new Vector3(0f, 0f, 0f));

            troll.Damage(Hit(near, 1000f));

            Assert.Equal(500f - damage, near.GetHealth(), 3);
            Assert.Equal(500f, far.GetHealth());
            Assert.NotNull(GameObject.Find("vfx_blob_attack(Clone)"));
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Hits
        {
            /// <summary>
            /// Filled only while the chaos test has this class patched in.
            /// </summary>
            internal static readonly List<HitData> Taken = new List<HitData>();
            private static void Postfix(HitData hit) => Taken.Add(hit);
        }

        [Fact]
        public void A_chaos_creature_bursts_half_of_the_time_and_the_burst_is_not_converted()
        {
            var harmony = new Harmony("tests");
            harmony.PatchAll(typeof(Hits));
            try
            {
                Scene.GetPrefab("Player").GetComponent<Player>().m_health = 1e6f;
                Character player = Make("Player");
                for (int i = 0; i < 20; i++) Loaded("Greydwarf", Infusion.Chaos, new Vector3(1f, 0f, 0f)).Damage(Hit(player, 1000f));

                List<HitData> bursts = Hits.Taken.Where(h => h.m_hitType == HitData.HitType.EnemyHit).ToList();
                // Twenty deaths at 1 m; bursts, told apart as EnemyHit, must number 4 to 16, about
                // half, and each must be exactly 50 poison with nothing converted.
                Assert.InRange(bursts.Count, 4, 16);
                Assert.All(bursts, h => Assert.Equal(50f, h.m_damage.m_poison, 3));
                Assert.All(bursts, h => Assert.Equal(50f, h.GetTotalDamage(), 3));
            }
            finally { harmony.UnpatchSelf(); }
        }
    }
}
