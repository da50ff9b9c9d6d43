/*
 * Loads the module, starts a campaign and checks two things: a wage limit set on the party reads
 * back from its lord, and, once the kingdoms are at war, an enemy lord placed in the player's
 * party is removed within an hour with a warning shown.
 */
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using Xunit;

namespace PartyAIOverhaulCommands.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingPatchesTheGameAndStartingAddsTheBehaviours()
        {
            var world = new TestWorld();
            // TestWorld installs a default Config, so it is cleared here for the next read to
            // supply one with ReviveParty on.
            Config.Value = null;
            Assert.True(Config.Value.ReviveParty); // from the shipped settings file; the default is off
            Hero lord = world.Lord("Beren");
            MobileParty party = world.Party(lord, new Vec2(5, 0), 30);
            world.Start();
            party.SetWagePaymentLimit(300);

            Assert.Equal(300, lord.GetPartyWageLimit());
            Assert.Contains(world.Campaign.CampaignBehaviorManager.Behaviors, b => b.GetType().Name == "PAO_RemoveInconsistencyHeroBehavior");
            Hero enemy = world.Lord("Enemy", world.EnemyClan);
            FactionManager.DeclareWar(world.Kingdom, world.EnemyKingdom);
            party.MemberRoster.AddToCounts(enemy.CharacterObject, 1);
            world.Campaign.RunHours(1);

            Assert.Null(enemy.PartyBelongedTo);
            Assert.Contains(InformationManager.Messages, m => m.Information.Contains("An enemy lord has been detected"));
        }
    }
}
