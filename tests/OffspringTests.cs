/*
 * Breeds tamed boars under the frame loop and checks the newborn's stars. These are drawn from the
 * row set for the parents and capped. They fall back to the mother when there is no sire, the row
 * is all zero, the species is unlisted or breeding is off. A piglet made outside procreation keeps
 * its level.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ReefLevels.Tests
{
    public class OffspringTests : World
    {
        /// <summary>Two tamed boars side by side (or a lone mother loaded pregnant, for sire 0) breed under the
        /// frame loop; returns the stars of the first newborn, the mother's.</summary>
        private int Born(int motherLevel, int sireLevel)
        {
            // A lone mother must already be pregnant, so her ZDO is prepared before she is made.
            if (sireLevel == 0)
            {
                ZNetView.m_initZDO = new ZDO();
                ZNetView.m_initZDO.Set("pregnant", 1);
            }
            var boars = new List<Character> { Make("Boar", new Vector3(0f, 0f, 0f)) };
            if (sireLevel > 0) boars.Add(Make("Boar", new Vector3(1f, 0f, 0f)));
            for (int i = 0; i < boars.Count; i++)
            {
                boars[i].m_tamed = true;
                boars[i].SetLevel(i == 0 ? motherLevel : sireLevel);
            }
            var newborns = new List<Character>();
            // Polls up to three frames, stopping once a piglet exists; if none appears,
            // newborns[0] throws and the test fails.
            for (int frame = 0; frame < 3 && newborns.Count == 0; frame++)
            {
                Frames.Run(1, 1f);
                newborns = Character.GetAllCharacters().Where(c => c.m_name == "Boar_piggy").ToList();
            }
            // Level 1 is zero stars.
            int stars = newborns[0].GetLevel() - 1;
            foreach (Character c in boars.Concat(newborns)) Object.Destroy(c.gameObject);
            return stars;
        }

        [Fact]
        public void A_newborn_of_a_tamed_pair_draws_its_stars_around_its_parents_average()
        {
            ReefLevelsPlugin.BreedingRows[2].Value = "0,0,0,0,5";
            // Only row 2 is set, weighting just its fifth entry; parents with 2 and 3 stars must
            // give 4, and nothing "born at" may be printed.
            string log = Captured(() => Assert.Equal(4, Born(3, 4)));
            Assert.DoesNotContain("born at", log);
        }

        [Fact]
        public void A_newborn_made_outside_procreation_keeps_its_level_even_after_a_procreation_that_threw()
        {
            ReefLevelsPlugin.BreedingRows[0].Value = "0,0,0,0,1";
            ZNetView.m_initZDO = new ZDO();
            ZNetView.m_initZDO.Set("pregnant", 1);
            Character boar = Make("Boar");
            boar.m_tamed = true;
            Procreation procreation = boar.GetComponent<Procreation>();
            // A null offspring prefab makes Procreate throw partway; the later piglet must still
            // keep its given level.
            procreation.m_offspring = null;
            Assert.ThrowsAny<System.Exception>(procreation.Procreate);

            Character piggy = Make("Boar_piggy");
            piggy.SetLevel(1);

            Assert.Equal(1, piggy.GetLevel());
        }

        [Fact]
        public void The_draw_is_capped_falls_back_to_the_mother_and_follows_setting_changes()
        {
            foreach (var row in ReefLevelsPlugin.BreedingRows) row.Value = "0,0,100,0,0";
            // With no sire, the mother's 3 stars are kept; two 3-star parents on row 3's last
            // entry are capped at 4.
            Assert.Equal(3, Born(4, 0));
            ReefLevelsPlugin.BreedingRows[3].Value = "0,0,0,0,1";
            Assert.Equal(4, Born(4, 4));
            ReefLevelsPlugin.BreedingRows[1].Value = "0,0,0,0,0";
            // An all-zero row falls back to the mother's one star. With row 4 on its first entry,
            // an unlisted species keeps the mother's 4, the lowercase name still matches and gives
            // 2, and disabling breeding restores 4.
            Assert.Equal(1, Born(2, 2));
            ReefLevelsPlugin.BreedingRows[4].Value = "100,0,0,0,0";
            ReefLevelsPlugin.BreedingSpecies.Value = "Wolf_cub";
            Assert.Equal(4, Born(5, 5));
            ReefLevelsPlugin.BreedingSpecies.Value = "boar_piggy";
            Assert.Equal(2, Born(5, 5));
            ReefLevelsPlugin.BreedingEnabled.Value = false;
            Assert.Equal(4, Born(5, 5));
        }
    }
}
