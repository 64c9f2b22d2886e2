/*
 * Checks the rules the jobs rest on: how the ingredients string is read, how Comforts of Home
 * treats a Rested effect already running, and that gains for Skills.SkillType.None pass through
 * untouched and unlogged. It shares the World fixture with JobTests, so each changed setting is
 * put back in finally.
 */
using Xunit;
using static SimplerMeads.Tests.World;

namespace SimplerMeads.Tests
{
    // The rules that the jobs rest on.
    [Collection("World")]
    public class RuleTests
    {
        [Fact]
        public void Ingredients_DropBadEntries_LastRepeatWins_NothingReadableKeepsTheDefault()
        {
            var ingredients = Setting<string>("Mead of Mimir", "Ingredients");
            string old = ingredients.Value;
            try
            {
                // Trace: Honey:1:2 has three parts, Thistle:x no number, Feathers:0 and
                // Mushroom:-3 no positive amount, and the later Coal:6 replaces Coal:4, so only
                // Coal:6 is left.
                ingredients.Value = "Coal:4,Honey:1:2,Thistle:x,Feathers:0,Mushroom:-3,Coal:6";
                Assert.Equal("Coal:6", Resources("smr_base_mimir"));
                // Nothing parses, so the recipe goes back to the string held before the test.
                ingredients.Value = "nothing readable";
                Assert.Equal(old, Resources("smr_base_mimir"));
            }
            finally
            {
                ingredients.Value = old;
            }
        }

        [Fact]
        public void ComfortsOfHome_OnRestedAlreadyThere_ResetsOrCutsBackToTheConfiguredSeconds()
        {
            var duration = Setting<int>("Comforts of Home", "Duration");
            Player player = NewPlayer();
            StatusEffect rested = player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested);
            // Rested put on directly and aged by 400 seconds, so drinking must find it already
            // running.
            player.GetSEMan().Update(400f);
            // Drinking reuses that same Rested object and resets its time to the configured 600.
            Assert.Same(rested, Drink(player, "smr_rested_buff"));
            Assert.Equal(600f, rested.GetRemaningTime());
            try
            {
                duration.Value = 50;
                Drink(player, "smr_rested_buff");
                // A shorter setting cuts the remaining time down to 50 rather than keeping the
                // longer time left.
                Assert.Equal(50f, rested.GetRemaningTime());
            }
            finally
            {
                // Back to the default 600 that the other tests expect.
                duration.Value = 600;
            }
        }

        [Fact]
        public void SkillGainsForNone_PassOnAsTheyAre_AndAreNotLogged()
        {
            var gains = Setting<bool>("Debug", "LogSkillGains");
            Player player = NewPlayer();
            Drink(player, "smr_exp_buff");
            try
            {
                gains.Value = true;
                // Even with logging on, gains for None write nothing.
                Assert.Empty(Log(() =>
                {
                    player.RaiseSkill(Skills.SkillType.None, 1f);
                    player.GetSkills().RaiseSkill(Skills.SkillType.None, 1f);
                }));
                // 3 from the game's own modifier in Player.RaiseSkill, 1 passed on as it is.
                Assert.Equal(4f, player.GetSkills().GetSkillLevel(Skills.SkillType.None));
            }
            finally
            {
                gains.Value = false;
            }
        }
    }
}
