using System.Linq;
using PartyAiOverhaulAndCommands.Behaviors;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.ViewModelCollection.ArmyManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu.Overlay;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapBar;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace PartyAIOverhaulCommands.Tests
{
    public class ArmyTests
    {
        private TestWorld _w = new TestWorld();
        private MobileParty _a, _b;

        // The player leads an army of two clan parties (recorded at session launch) while at war.
        private Army Army(bool war = true)
        {
            MyArmyExtension.InitAll();
            PlayerEncounter.Current = null;
            LocationComplex.Current = null;
            if (war) FactionManager.DeclareWar(_w.Kingdom, _w.EnemyKingdom);
            _a = _w.Party(_w.Lord("Aldric"), new Vec2(1, 0), 20);
            _b = _w.Party(_w.Lord("Bera"), new Vec2(2, 0), 20);
            _w.Kingdom.CreateArmy(_w.MainHero, _w.Town, TaleWorlds.CampaignSystem.Army.ArmyTypes.Patrolling);
            _a.Army = _b.Army = _w.MainParty.Army;
            Config.Value.ArmyAutoRejoin = true;
            _w.Start();
            return _w.MainParty.Army;
        }

        private bool Reassembled() => InformationManager.Messages.Any(m => m.Information == "Main Hero : reassemble an army");

        [Fact]
        public void J9_ArmyDispersedForCohesionReformsNextHour()
        {
            Army(war: true).DisbandArmy(TaleWorlds.CampaignSystem.Army.ArmyDispersionReason.CohesionDepleted);
            Assert.Null(_a.Army);
            _w.Campaign.RunHours(1);

            Army army = _w.MainParty.Army;
            Assert.NotNull(army);
            Assert.True(army.Parties.Contains(_a) && army.Parties.Contains(_b));
            Assert.Equal(AiBehavior.EscortParty, _a.DefaultBehavior);
            Assert.Same(_w.MainParty, _b.TargetParty);
            Assert.Equal(100f, army.Cohesion);
            Assert.True(Reassembled());
        }

        [Fact]
        public void J11_RightClickInArmyScreenStartsEncounter()
        {
            _w.Start();
            MobileParty party = _w.Party(_w.Lord("Aldric"), new Vec2(1, 0), 20);
            PlayerEncounter.Current = null;
            LocationComplex.Current = null;
            var screen = new MapScreen(true);
            ScreenManager.PushScreen(screen);
            screen.OpenArmyManagement();
            new ArmyManagementItemVM(party).ExecuteCommand("ExecuteRightClick", null);

            Assert.Same(party.Party, PlayerEncounter.Current.EncounteredParty);
            Assert.False(screen.IsInArmyManagement);
            Assert.True(UIConfig.DoNotUseGeneratedPrefabs);
        }
    }
}
