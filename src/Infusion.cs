/*
 * Gives non-player creatures an elemental infusion stored in their ZDO and applies its look and
 * combat effects through Harmony patches. Draw rolls an infusion from the config weights. Of reads
 * it back, preferring Roll.KeyInfusion over Roll.CllcInfusion. After SetLevel, ApplyTint colours
 * the creature, or for Chaos attaches a component that recolours it every five seconds. The Damage
 * prefix reshapes hits from infused attackers. The OnDeath prefix makes Poison creatures, and
 * sometimes Chaos creatures, burst. The static inBurst flag links the two so that a burst's own
 * hits are not reshaped.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReefLevels
{
    // Roll, ZDO value, element properties, tint and combat behaviours. Pure
    // code, no assets. Hits by an infused creature, handled on the owner's
    // client, turn up to a third of the target's max health into the
    // matching element; poison (and sometimes chaos) creatures burst on death.
    internal static class Infusion
    {
        /// <summary>
        /// These are the codes stored in the ZDO. Each value indexes Names, and Of treats anything
        /// outside 0..6 as None.
        /// </summary>
        internal const int None = 0, Lightning = 1, Fire = 2, Frost = 3,
                           Poison = 4, Chaos = 5, Spirit = 6;

        /// <summary>
        /// True only while Burst is calling Player.Damage. The Damage prefix checks it and leaves
        /// those hits unchanged.
        /// </summary>
        private static bool inBurst;

        internal static readonly string[] Names = { "none", "Lightning", "Fire", "Frost", "Poison", "Chaos", "Spirit" };
        // The infusion of each InfusionChance setting, in config order.
        internal static readonly int[] ConfigOrder = { Fire, Frost, Poison, Lightning, Spirit, Chaos };
        /// <summary>
        /// A delegate over Character's private m_nview field, so reads need no per-call reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> nviewRef =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        /// <summary>
        /// Excludes None and Chaos, so RandomElement always returns a concrete element for Chaos
        /// tints and Chaos hits.
        /// </summary>
        private static readonly int[] Elements = { Lightning, Fire, Frost, Poison, Spirit };

        internal static ZNetView NView(Character c) { return c == null ? null : nviewRef(c); }

        // Rolls an infusion for a creature with the given stars. 0 = none.
        internal static int Draw(int stars)
        {
            // When infusions are disabled, or the creature has zero stars, there is no roll.
            if (!ReefLevelsPlugin.InfusionsEnabled.Value || stars < 1) return None;
            // InfusionPerStar is parsed into six multipliers indexed by star count; creatures
            // above 5 stars use the last one.
            float mult = Roll.Parse(ReefLevelsPlugin.InfusionPerStar.Value, 6)[Mathf.Clamp(stars, 0, 5)];
            // The roll is 0..100 and is compared with running sums of chance * mult. With Fire and
            // Frost chances of 2 and mult 1.5, the sums are 3 and 6, so a roll of 4.1 gives Frost.
            // A roll beyond the sum of all six chances gives None.
            float roll = UnityEngine.Random.value * 100f;
            float sum = 0f;
            for (int i = 0; i < 6; i++)
            {
                sum += ReefLevelsPlugin.InfusionChance[i].Value * mult;
                if (roll < sum) return ConfigOrder[i];
            }
            return None;
        }

        internal static int Of(Character c)
        {
            ZNetView nv = NView(c);
            if (nv == null || !nv.IsValid()) return None;
            ZDO z = nv.GetZDO();
            // A missing key returns -1, which triggers the fallback to Roll.CllcInfusion. A -1
            // there too fails the range check and gives None.
            int v = z.GetInt(Roll.KeyInfusion, -1);
            if (v == -1) v = z.GetInt(Roll.CllcInfusion, -1);
            return v >= 0 && v <= 6 ? v : None;
        }

        internal static int RandomElement() { return Elements[UnityEngine.Random.Range(0, Elements.Length)]; }

        internal static void ApplyTint(Character c)
        {
            int inf = Of(c);
            if (inf == None) return;
            // Chaos gets a single ChaosTint component. The check before adding stops repeated
            // SetLevel calls from stacking copies.
            if (inf == Chaos)
            {
                if (c.GetComponent<ChaosTint>() == null) c.gameObject.AddComponent<ChaosTint>();
                return;
            }
            Tint(c, TintOf(inf));
        }

        internal class ChaosTint : MonoBehaviour
        {
            private Character character;
            private float timer;
            private void Awake() { character = GetComponent<Character>(); }
            /// <summary>
            /// The timer starts at 0, so the first Update tints at once. After that, a new random
            /// element colour is applied every 5 seconds.
            /// </summary>
            private void Update()
            {
                timer -= Time.deltaTime;
                if (timer > 0f) return;
                timer = 5f;
                if (character != null) Tint(character, TintOf(RandomElement()));
            }
        }

        internal static void Tint(Character c, Color tint)
        {
            float bright = ReefLevelsPlugin.TintBrightness.Value;
            // Brightness pushes the colour into HDR range: Fire (1, 0.1, 0) at brightness 2
            // becomes (2, 0.2, 0), with alpha 1.
            Color hdr = new Color(tint.r * bright, tint.g * bright, tint.b * bright, 1f);
            // A MaterialPropertyBlock overrides the colour per renderer, so shared materials used
            // by other objects are not changed.
            var block = new MaterialPropertyBlock();
            // Passing true includes inactive children, so parts shown later are tinted too.
            foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m == null) continue;
                block.Clear();
                // Existing overrides are read back first, so only the colour property is replaced.
                r.GetPropertyBlock(block);
                // Emission is preferred. Materials without it get their base colour moved halfway
                // toward the tint, and renderers with neither property are skipped.
                if (m.HasProperty("_EmissionColor")) block.SetColor("_EmissionColor", hdr);
                else if (m.HasProperty("_Color")) block.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), hdr, 0.5f));
                else continue;
                r.SetPropertyBlock(block);
            }
        }

        internal static Color TintOf(int inf)
        {
            switch (inf)
            {
                case Fire: return new Color(1.0f, 0.10f, 0.0f);
                case Frost: return new Color(0.0f, 0.0f, 1.0f);
                case Lightning: return new Color(0.8f, 0.75f, 1.0f);
                case Spirit: return new Color(1.0f, 0.0f, 1.0f);
                case Poison: return new Color(0.0f, 1.0f, 0.0f);
                // None and Chaos fall through to white; Chaos creatures are coloured through
                // RandomElement instead.
                default: return Color.white;
            }
        }

        [HarmonyPatch(typeof(Character), "SetLevel", new Type[] { typeof(int) })]
        internal static class CharacterSetLevel
        {
            private static void Postfix(Character __instance)
            {
                // Runs after the level is set and reads the infusion already stored in the ZDO.
                // Players are never tinted.
                try { if (!__instance.IsPlayer()) ApplyTint(__instance); }
                catch (Exception e) { ReefLevelsPlugin.Log.LogWarning("Character.SetLevel: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Character), "Damage", new Type[] { typeof(HitData) })]
        internal static class CharacterDamage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    // Skips hits dealt by Burst, and all hits when infusions are off.
                    if (hit == null || inBurst || !ReefLevelsPlugin.InfusionsEnabled.Value) return;
                    Character att = hit.GetAttacker();
                    // Only non-boss creature attackers are reshaped; the target can be any
                    // character.
                    if (att == null || att.IsPlayer() || att.IsBoss()) return;
                    ZNetView nv = NView(att);
                    // Only the client that owns the attacker's view changes the hit.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    int inf = Of(att);
                    if (inf == None) return;
                    // Chaos picks a new element on every hit.
                    if (inf == Chaos) inf = RandomElement();
                    float total = hit.GetTotalDamage();
                    if (total <= 0f) return;
                    // At most a third of the target's max health is converted.
                    float amt = Mathf.Min(total, __instance.GetMaxHealth() * 0.33f);
                    switch (inf)
                    {
                        case Fire:
                            // The scaling is applied before the element is added, so the added
                            // amount is not reduced itself.
                            hit.ApplyModifier(1f - amt / total);
                            hit.m_damage.m_fire += amt;
                            break;
                        case Frost:
                            hit.ApplyModifier(1f - amt / total);
                            hit.m_damage.m_frost += amt;
                            break;
                        case Lightning:
                            hit.ApplyModifier(1f - amt / total);
                            hit.m_damage.m_lightning += amt;
                            break;
                        case Spirit:
                            hit.ApplyModifier(1f - amt / total);
                            // Spirit adds 30% of the original total as plain damage rather than
                            // amt; with the numbers above the hit becomes 30.3 + 18 = 48.3. The
                            // attacker heals by the smaller of the total and 30% of its own max
                            // health.
                            hit.m_damage.m_damage += total * 0.30f;
                            att.Heal(Mathf.Min(total, att.GetMaxHealth() * 0.30f), true);
                            break;
                        // Poison bursts on death instead.
                    }
                }
                catch (Exception e) { ReefLevelsPlugin.Log.LogWarning("Character.Damage: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath", new Type[] { })]
        internal static class CharacterOnDeath
        {
            private static void Prefix(Character __instance)
            {
                try
                {
                    // Players, bosses and disabled infusions never burst.
                    if (!ReefLevelsPlugin.InfusionsEnabled.Value || __instance.IsPlayer() || __instance.IsBoss()) return;
                    ZNetView nv = NView(__instance);
                    // Clients that do not own the dying creature's view skip the burst.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    int inf = Of(__instance);
                    // && binds tighter than ||, so Poison always bursts and Chaos bursts on about
                    // half of its deaths.
                    if (inf == Poison || inf == Chaos && UnityEngine.Random.value < 0.5f) Burst(__instance);
                }
                catch (Exception e) { ReefLevelsPlugin.Log.LogWarning("Character.OnDeath: " + e.GetType().Name + ": " + e.Message); }
            }

            private static void Burst(Character c)
            {
                Vector3 center = c.GetCenterPoint();
                // The effect is spawned only when ZNetScene exists and holds the prefab; the
                // damage is dealt either way.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_blob_attack") : null;
                if (prefab != null) UnityEngine.Object.Instantiate(prefab, center, Quaternion.identity);
                float third = c.GetMaxHealth() / 3f;
                List<Player> all = Player.GetAllPlayers();
                if (all == null) return;
                foreach (Player p in all)
                {
                    // Only players within 4 units of the creature's centre are hit.
                    if (p == null || Vector3.Distance(p.transform.position, center) > 4f) continue;
                    float armor = p.GetBodyArmor();
                    float dmg = third;
                    // Starting from a third of max health, 30 for a max of 90: armor 0 gives 30 +
                    // 0 = 30. Armor 10 first gives sqrt(1200) ≈ 34.6, which is more than twice the
                    // armor, so the result is 30 + 10 = 40. Armor 30 gives sqrt(3600) = 60, which
                    // is not more than twice 30, so 60 stands.
                    if (armor > dmg / 4f) dmg = Mathf.Sqrt(4f * armor * dmg);
                    if (armor < dmg / 2f) dmg = third + armor;
                    HitData hit = new HitData();
                    hit.m_damage.m_poison = dmg;
                    hit.m_point = p.GetCenterPoint();
                    hit.m_attacker = c.GetZDOID();
                    hit.m_hitType = HitData.HitType.EnemyHit;
                    // Keeps the damage patch from converting the burst itself.
                    inBurst = true;
                    // finally clears the flag even if Damage throws, so later hits are still
                    // reshaped.
                    try { p.Damage(hit); }
                    finally { inBurst = false; }
                }
            }
        }
    }
}
