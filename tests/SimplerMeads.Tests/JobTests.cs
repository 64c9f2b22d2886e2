/*
 * Checks each feature of the mod against the shared World fixture: the config file it writes, the
 * cloned mead bases with their recipes and fermenter conversions, recipes and effects following
 * setting changes, each mead's effect on a fresh player, the debug logs, the bottle icons and the
 * English text. Players come from NewPlayer, and Drink hands back the status effect that lands on
 * them, which tests then inspect. Because every test in the World collection shares one world, any
 * test that changes a setting or the local player puts it back in a finally block, since later
 * tests read the defaults.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Xunit;
using static SimplerMeads.Tests.World;

namespace SimplerMeads.Tests
{
    // One test for each job that the mod offers, through the world as the host loaded it.
    [Collection("World")]
    public class JobTests
    {
        /// <summary>
        /// Handed in by xUnit from the World collection fixture; only the icon test reads it, and
        /// the rest go through World's static helpers.
        /// </summary>
        private readonly World world;

        public JobTests(World world)
        {
            this.world = world;
        }

        [Fact]
        public void Load_WritesEveryEntryUnderItsSection_AndRegistersEffectsAndBottles()
        {
            var written = new List<string>();
            string section = null;
            foreach (string line in File.ReadAllLines(Config.ConfigFilePath))
            {
                // A line starting with a bracket becomes the current header, brackets kept, so
                // each key is recorded as, say, [Debug]LogNoise.
                section = line.StartsWith("[") ? line : section;
                // Only lines holding " = " count as entries, and the key is the text before the
                // first " = ".
                if (line.Contains(" = "))
                {
                    written.Add(section + line.Split(" = ")[0]);
                }
            }
            // Each base section must have exactly Duration, Ingredients and Yield, plus four
            // single entries, so n bases give 3n + 4 keys.
            IEnumerable<string> expected = Bases
                .SelectMany(b => new[] { "Duration", "Ingredients", "Yield" }.Select(key => $"[{b.Section}]{key}"))
                .Concat(new[]
                {
                    "[Tonic of Kvasir]SkillGainBonus", "[Utility Cooldown]Duration", "[Debug]LogSkillGains", "[Debug]LogNoise"
                });
            // Sorting both sides ignores file order, but a missing, extra or repeated key still
            // fails.
            Assert.Equal(expected.OrderBy(k => k), written.OrderBy(k => k));

            // The SMR_ prefix picks out the mod's effects, so exactly these seven must be
            // registered, SMR_Rested included, and no others.
            Assert.Equal(new[]
                {
                    "SMR_Exp_Buff", "SMR_Noise_Reduction", "SMR_Potion_Cooldown", "SMR_Quick_Dry", "SMR_Rested",
                    "SMR_Soft_Death", "SMR_Teleport_Anything"
                },
                ObjectDB.instance.m_StatusEffects.Select(e => e.name).Where(n => n.StartsWith("SMR_")).OrderBy(n => n));
            Assert.All(Bottles, b => Assert.NotNull(ObjectDB.instance.GetItemPrefab(b)));
        }

        [Fact]
        public void MeadBases_AreClonedWithIconRecipeEffectAndConversion()
        {
            // The conversions checked below must have been added to this cached fermenter prefab.
            Fermenter fermenter = PrefabManager.Cache.GetPrefab<Fermenter>("fermenter");
            foreach ((string prefab, string bottle, string section) in Bases)
            {
                ItemDrop.ItemData.SharedData shared = Item(prefab).m_itemData.m_shared;
                Assert.Equal("$" + prefab, shared.m_name);
                Assert.Equal(prefab, shared.m_icons.Single().name);
                // Assert.Same requires the base to hold the very effect object of its bottle, not
                // an equal one.
                Assert.Same(Item(bottle).m_itemData.m_shared.m_consumeStatusEffect, shared.m_consumeStatusEffect);
                // Single also fails when a base has no recipe or more than one.
                Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == Item(prefab));
                Assert.Equal("piece_MeadCauldron", recipe.m_craftingStation.name);
                // Resources gives the recipe's requirements in the same "Item:amount" form as the
                // setting, so the two strings compare directly.
                Assert.Equal(Setting<string>(section, "Ingredients").Value, Resources(prefab));
                Fermenter.ItemConversion conversion = fermenter.m_conversion.Single(c => c.m_from == Item(prefab));
                Assert.Same(Item(bottle), conversion.m_to);
                Assert.Equal(Setting<int>(section, "Yield").Value, conversion.m_producedItems);
            }
            // The vanilla MeadBaseTasty keeps its own name token, so cloning left the source
            // prefab unchanged.
            Assert.Equal("$item_meadbasetasty", Item("MeadBaseTasty").m_itemData.m_shared.m_name);
        }

        [Fact]
        public void RecipeSettings_EditReplacesLiveRecipe_UnknownItemLeftOut_NothingUsableKeepsPrevious()
        {
            var ingredients = Setting<string>("Tonic of Kvasir", "Ingredients");
            string old = ingredients.Value;
            try
            {
                // The unknown item is left out while Honey:3 still builds a live recipe, and the
                // log names the bad item as an error.
                string log = Log(() => ingredients.Value = "Honey:3,Bogus:1");
                Assert.Equal("Honey:3", Resources("smr_base_kvasir"));
                Assert.Contains("Error", log);
                Assert.Contains("'Bogus'", log);

                // With nothing usable the previous recipe stays, here Honey:3 from the step before
                // rather than the original default.
                log = Log(() => ingredients.Value = "Bogus:2");
                Assert.Equal("Honey:3", Resources("smr_base_kvasir"));
                Assert.Contains("no usable ingredients", log);
            }
            finally
            {
                ingredients.Value = old;
            }
        }

        [Fact]
        public void EffectSettings_ReachTheirEffectsAtOnceAndOnEveryChange()
        {
            // Maps each effect to its settings section and default seconds; Comforts of Home is
            // tested apart because drinking it gives the vanilla Rested effect.
            var durations = new Dictionary<string, (string Section, float Default)>
            {
                { "SMR_Exp_Buff", ("Tonic of Kvasir", 300) }, { "SMR_Soft_Death", ("Mead of Mimir", 120) },
                { "SMR_Teleport_Anything", ("Bifrost Mead", 120) }, { "SMR_Noise_Reduction", ("Soft Tread Mead", 300) },
                { "SMR_Quick_Dry", ("Hearthfire Mead", 180) }, { "SMR_Potion_Cooldown", ("Utility Cooldown", 120) }
            };
            foreach ((string effect, (string section, float seconds)) in durations)
            {
                // The default must already be on the effect at load, before any change.
                Assert.Equal(seconds, Effect(effect).m_ttl);
                var duration = Setting<int>(section, "Duration");
                // A new value reaches m_ttl at once, with no reload.
                duration.Value = 42;
                Assert.Equal(42f, Effect(effect).m_ttl);
                duration.Value = (int)seconds;
            }
            var bonus = Setting<float>("Tonic of Kvasir", "SkillGainBonus");
            // SkillGainBonus defaults to 2 and becomes the effect's m_raiseSkillModifier.
            Assert.Equal(2f, ((SE_Stats)Effect("SMR_Exp_Buff")).m_raiseSkillModifier);
            bonus.Value = 1f;
            Assert.Equal(1f, ((SE_Stats)Effect("SMR_Exp_Buff")).m_raiseSkillModifier);
            bonus.Value = 2f;
            // SMR_Rested borrows the vanilla Rested icon, the same sprite object.
            Assert.Same(Effect("Rested").m_icon, Effect("SMR_Rested").m_icon);
        }

        [Fact]
        public void TonicOfKvasir_GrowsEveryGainOnce()
        {
            Player player = NewPlayer();
            Drink(player, "smr_exp_buff");
            // Both paths, Player.RaiseSkill and a direct Skills.RaiseSkill, must end at 3: a gain
            // of 1 times 3, as the debug log shows it; applying the bonus twice would overshoot.
            player.RaiseSkill(Skills.SkillType.Swords, 1f);
            player.GetSkills().RaiseSkill(Skills.SkillType.Axes, 1f);
            Assert.Equal(3f, player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
            Assert.Equal(3f, player.GetSkills().GetSkillLevel(Skills.SkillType.Axes));
        }

        [Fact]
        public void MeadOfMimir_KeepsSkillsOnDeath()
        {
            Player player = NewPlayer();
            player.RaiseSkill(Skills.SkillType.Swords, 10f);
            Drink(player, "smr_no_skill_buff");
            // Death with Soft Death active leaves the skill at 10; removing the effect by its
            // stable hash and dying again lowers it, so the effect alone kept it.
            player.GetSkills().OnDeath();
            Assert.Equal(10f, player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
            player.GetSEMan().RemoveStatusEffect("SMR_Soft_Death".GetStableHashCode());
            player.GetSkills().OnDeath();
            Assert.True(player.GetSkills().GetSkillLevel(Skills.SkillType.Swords) < 10f);
        }

        [Fact]
        public void BifrostMead_LetsPortalsTakeOre()
        {
            Player player = NewPlayer();
            player.m_inventory.Add(Item("CopperOre").m_itemData);
            // Ore alone makes the player unable to teleport until the Bifrost mead is drunk.
            Assert.False(player.IsTeleportable(false));
            Drink(player, "smr_teleport_anything");
            Assert.True(player.IsTeleportable(false));
        }

        [Fact]
        public void SoftTreadMead_SilencesNoise()
        {
            Player player = NewPlayer();
            player.AddNoise(10f);
            // Without the mead the noise range equals the noise made.
            Assert.Equal(10f, player.GetNoiseRange());
            Drink(player, "smr_silent");
            player.AddNoise(10f);
            Assert.Equal(0f, player.GetNoiseRange());
        }

        [Fact]
        public void HearthfireMead_DriesAndRefusesWet()
        {
            Player player = NewPlayer();
            player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
            Drink(player, "smr_warm_buff");
            Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
            // Once the mead is active, adding Wet returns null and nothing sticks.
            Assert.Null(player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true));
            Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
        }

        [Fact]
        public void ComfortsOfHome_GivesRestedForTheConfiguredSeconds()
        {
            Player player = NewPlayer();
            StatusEffect rested = Drink(player, "smr_rested_buff");
            // Drinking gives the vanilla Rested effect for 600 seconds, the Comforts of Home
            // default, and SMR_Rested itself never lands on the player.
            Assert.Equal("Rested", rested.name);
            Assert.Equal(600f, rested.GetRemaningTime());
            Assert.Same(rested, player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested));
            Assert.False(player.GetSEMan().HaveStatusEffect("SMR_Rested".GetStableHashCode()));
        }

        [Fact]
        public void UtilityCooldown_FollowsOnlyAUtilityMeadThatRanItsTime()
        {
            foreach (string bottle in new[] { "smr_exp_buff", "smr_silent", "smr_no_skill_buff", "smr_teleport_anything" })
            {
                Player player = NewPlayer();
                // Advancing time by the effect's full ttl lets it run out on its own, after which
                // the cooldown must follow.
                player.GetSEMan().Update(Drink(player, bottle).m_ttl);
                Assert.True(player.GetSEMan().HaveStatusEffect("SMR_Potion_Cooldown".GetStableHashCode()), bottle);
            }
            Player warm = NewPlayer();
            // Hearthfire is not a utility mead, so its expiry brings no cooldown.
            warm.GetSEMan().Update(Drink(warm, "smr_warm_buff").m_ttl);
            Assert.False(warm.GetSEMan().HaveStatusEffect("SMR_Potion_Cooldown".GetStableHashCode()));
            Player early = NewPlayer();
            Drink(early, "smr_exp_buff");
            // Removing the effect early does not count as running out, so no cooldown.
            early.GetSEMan().RemoveStatusEffect("SMR_Exp_Buff".GetStableHashCode());
            Assert.False(early.GetSEMan().HaveStatusEffect("SMR_Potion_Cooldown".GetStableHashCode()));
        }

        [Fact]
        public void DebugLogs_WriteGainsAndTheLocalPlayersNoise()
        {
            var gains = Setting<bool>("Debug", "LogSkillGains");
            var noise = Setting<bool>("Debug", "LogNoise");
            Player player = NewPlayer();
            Drink(player, "smr_exp_buff");
            // Noise is logged for the local player only; the other player's 5 must not show up.
            Player.m_localPlayer = player;
            try
            {
                gains.Value = true;
                noise.Value = true;
                string log = Log(() =>
                {
                    player.RaiseSkill(Skills.SkillType.Swords, 1f);
                    player.GetSkills().RaiseSkill(Skills.SkillType.Axes, 1f);
                    player.AddNoise(10f);
                    Drink(player, "smr_silent");
                    player.AddNoise(10f);
                    NewPlayer().AddNoise(5f);
                });
                // The normal path logs plainly, while the direct Skills.RaiseSkill path is tagged
                // "side door".
                Assert.Contains("skill Swords: 1 x3 = 3\n", log);
                Assert.Contains("skill Axes: 1 x3 = 3   (side door)", log);
                Assert.Contains("noise: made 10 -> carries 10\n", log);
                Assert.Contains("noise: made 10 -> carries 0   (Soft Tread active)", log);
                Assert.DoesNotContain("made 5", log);

                gains.Value = false;
                noise.Value = false;
                // With both flags off the same actions log nothing.
                Assert.Empty(Log(() =>
                {
                    player.RaiseSkill(Skills.SkillType.Swords, 1f);
                    player.AddNoise(10f);
                }));
            }
            finally
            {
                gains.Value = false;
                noise.Value = false;
                // Cleared so later tests do not see a local player.
                Player.m_localPlayer = null;
            }
        }

        [Fact]
        public void BottleIcons_AreRenderedOneFrameAfterRegistration()
        {
            for (int i = 0; i < Bottles.Length; i++)
            {
                // IconsBeforeFrame, taken by the fixture before a frame ran, holds the placeholder
                // smr_icon at each bottle's index, and afterwards every bottle carries its own
                // icon named after the prefab.
                Assert.Equal("smr_icon", world.IconsBeforeFrame[i].name);
                Assert.Equal(Bottles[i], Item(Bottles[i]).m_itemData.m_shared.m_icons[0].name);
            }
        }

        [Fact]
        public void EnglishText_ReadsForEveryToken()
        {
            // Gathers every $smr_ token from item names and descriptions and from effect names and
            // tooltips.
            IEnumerable<string> tokens = ObjectDB.instance.m_items
                .Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared)
                .SelectMany(s => new[] { s.m_name, s.m_description })
                .Concat(ObjectDB.instance.m_StatusEffects.SelectMany(e => new[] { e.m_name, e.m_tooltip }))
                .Where(t => t.StartsWith("$smr_"));
            // 29 distinct tokens must exist, and each must localize with no "$" left over.
            Assert.Equal(29, tokens.Distinct().Count());
            Assert.All(tokens, t => Assert.DoesNotContain("$", Localization.instance.Localize(t)));
            Assert.Equal("Tonic of Kvasir", Localization.instance.Localize("$smr_exp_buff"));
        }
    }
}
