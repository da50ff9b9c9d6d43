/*
 * Checks the mod's army handling on TestWorld campaigns. With ArmyAutoRejoin on, it covers
 * re-forming the player's army an hour after it disperses, and which members come back after
 * removals through the army screen or the menu overlay. It also covers reforming for a mercenary
 * clan, the map bar and army creation for a clan without a kingdom, and right-clicking a party in
 * the army screen. Depending on encounter, menu, location and battle state, that right-click
 * starts an encounter, a conversation or a busy notice. Tests that need an army build it with
 * Army() and then disband it with a chosen reason.
 */
using System.Linq;
using PartyAiOverhaulAndCommands.Behaviors;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.ViewModelCollection.ArmyManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu.Overlay;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapBar;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace PartyAIOverhaulCommands.Tests
{
    public class ArmyTests
    {
        /// <summary>
        /// xUnit builds a new ArmyTests instance, and so a new world, for each test. One test
        /// replaces _w midway to run a second scenario.
        /// </summary>
        private TestWorld _w = new TestWorld();
        private MobileParty _a, _b;

        // The player leads an army of two clan parties (recorded at session launch) while at war.
        private Army Army(bool war = true)
        {
            MyArmyExtension.InitAll();
            // These static properties are set by other tests, so they are cleared first and no
            // encounter or location carries over into this one.
            PlayerEncounter.Current = null;
            LocationComplex.Current = null;
            if (war) FactionManager.DeclareWar(_w.Kingdom, _w.EnemyKingdom);
            _a = _w.Party(_w.Lord("Aldric"), new Vec2(1, 0), 20);
            _b = _w.Party(_w.Lord("Bera"), new Vec2(2, 0), 20);
            // The stub's CreateArmy puts the main party at the head of a new army gathering at the
            // town and raises ArmyCreated. _a and _b then join by setting their Army.
            _w.Kingdom.CreateArmy(_w.MainHero, _w.Town, TaleWorlds.CampaignSystem.Army.ArmyTypes.Patrolling);
            _a.Army = _b.Army = _w.MainParty.Army;
            // Config.Value is static, so this setting stays on for every later test in the same
            // process.
            Config.Value.ArmyAutoRejoin = true;
            _w.Start();
            return _w.MainParty.Army;
        }

        /// <summary>
        /// True once the mod has announced that it reforms the player's army; the text must match
        /// exactly.
        /// </summary>
        private bool Reassembled() => InformationManager.Messages.Any(m => m.Information == "Main Hero : reassemble an army");

        [Fact]
        public void ArmyDispersedForCohesionReformsNextHour()
        {
            // A cohesion dispersion empties the army at once. One hour later the mod rebuilds it
            // with both former members escorting the main party and cohesion back at 100.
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
        public void RightClickInArmyScreenStartsEncounter()
        {
            _w.Start();
            MobileParty party = _w.Party(_w.Lord("Aldric"), new Vec2(1, 0), 20);
            PlayerEncounter.Current = null;
            LocationComplex.Current = null;
            var screen = new MapScreen(true);
            ScreenManager.PushScreen(screen);
            screen.OpenArmyManagement();
            // With no encounter, menu or location active, right-clicking a party in the open army
            // screen starts an encounter with it and closes the screen.
            new ArmyManagementItemVM(party).ExecuteCommand("ExecuteRightClick", null);

            Assert.Same(party.Party, PlayerEncounter.Current.EncounteredParty);
            PlayerEncounter.Current = null;
            Assert.False(screen.IsInArmyManagement);
            Assert.True(UIConfig.DoNotUseGeneratedPrefabs);
        }

        [Fact]
        public void ObjectiveFinishedOrPeaceReformsNothing()
        {
            // Reforming needs both a reforming reason and a war. ObjectiveFinished at war, and
            // CohesionDepleted at peace (in a second, fresh world), each leave everyone outside an
            // army and show no reassembly message.
            Army().DisbandArmy(TaleWorlds.CampaignSystem.Army.ArmyDispersionReason.ObjectiveFinished);
            _w.Campaign.RunHours(1);
            Assert.Null(_w.MainParty.Army);
            Assert.Null(_a.Army);
            Assert.False(Reassembled());

            _w = new TestWorld();
            Army(war: false).DisbandArmy(TaleWorlds.CampaignSystem.Army.ArmyDispersionReason.CohesionDepleted);
            _w.Campaign.RunHours(1);
            Assert.Null(_w.MainParty.Army);
            Assert.False(Reassembled());
        }

        [Fact]
        public void PartiesRemovedInArmyScreenOrMenuOverlayAreStruckOff()
        {
            Army army = Army();
            // c and d are added through the screen, _a is marked for removal there and _b is
            // dismissed through the menu overlay. The order registered for c's leader is gone once
            // c joins.
            MobileParty c = _w.Party(_w.Lord("Cuthred"), new Vec2(3, 0), 20);
            var screen = new MapScreen(true);
            ArmyManagementVM vm = screen.OpenArmyManagement();
            PartyAIOverhaulCommands.src.Behaviours.PartyAICommandsBehavior.RegisterOrder(c.LeaderHero, new PartyOrder());
            vm.AddToCart(c);
            MobileParty d = _w.Party(_w.Lord("Dunstan"), new Vec2(3, 1), 20);
            vm.AddToCart(d);
            vm.MarkForRemoval(_a);
            vm.ExecuteDone();
            var overlay = new GameMenuOverlay();
            overlay.SelectParty(_b.Party);
            overlay.DismissSelectedFromArmy();
            Assert.Same(army, c.Army);
            Assert.Null(c.LeaderHero.getOrder());
            // d leaves by itself, outside both the screen and the overlay, and a day then passes
            // before the dispersion.
            d.Army = null;
            _w.Campaign.RunDays(1);

            // After NotEnoughParty the army comes back with c alone. _a and _b, struck off through
            // the screen and overlay, and d, which left by itself, all stay out.
            army.DisbandArmy(TaleWorlds.CampaignSystem.Army.ArmyDispersionReason.NotEnoughParty);
            _w.Campaign.RunHours(1);
            Assert.Same(_w.MainParty.Army, c.Army);
            Assert.NotNull(c.Army);
            // The chained ?? is null only if none of the three has an army.
            Assert.Null(_a.Army ?? _b.Army ?? d.Army);
        }

        [Fact]
        public void MercenaryClanReformsThroughTheModsCreateArmy()
        {
            Army created = null;
            _w.PlayerClan.IsUnderMercenaryService = true;
            Army army = Army();
            // The listener is attached after Army(), whose CreateArmy already raised ArmyCreated,
            // so created records only the reform.
            CampaignEvents.ArmyCreated.AddNonSerializedListener(this, new System.Action<Army>(x => created = x));
            army.DisbandArmy(TaleWorlds.CampaignSystem.Army.ArmyDispersionReason.CohesionDepleted);
            _w.Campaign.RunHours(1);

            Assert.NotNull(created);
            Assert.Same(created, _a.Army);
            Assert.Same(_w.Kingdom, created.Kingdom);
            Assert.Contains(_w.MainParty, Game.Current.GameStateManager.GameStates.OfType<MapState>().Single().ArmiesCreated);

            // A leader who is free but not active: the mod's CreateArmy declines and the parties stay out of any army.
            created = null;
            // Fugitive makes IsActive false while IsPrisoner stays false.
            _w.MainHero.ChangeState(Hero.CharacterStates.Fugitive);
            _w.MainParty.Army.DisbandArmy(TaleWorlds.CampaignSystem.Army.ArmyDispersionReason.CohesionDepleted);
            _w.Campaign.RunHours(1);
            Assert.Null(created);
            Assert.Null(_a.Army ?? _w.MainParty.Army);
        }

        [Fact]
        public void CreatePlayerArmyAndMapBarForAKingdomlessClan()
        {
            // Without a kingdom the map bar still allows gathering, with an empty hint. Once
            // CreatePlayerArmy gives the main party its own army, gathering is no longer allowed.
            _w.PlayerClan.Kingdom = null;
            _w.Start();
            var bar = new MapBarVM();
            bar.UpdateCanGatherArmyAndReason();
            Assert.True(bar.CanGatherArmy);
            Assert.Equal("", bar.GatherArmyHint.HintText.ToString());

            _w.MainHero.CreatePlayerArmy();
            Assert.Same(_w.MainParty, _w.MainParty.Army?.LeaderParty);
            bar.UpdateCanGatherArmyAndReason();
            Assert.False(bar.CanGatherArmy);
        }

        [Fact]
        public void TelepathyConversationEncounterOrBusyThroughOverlayAndMapBar()
        {
            _w.Start();
            Hero lord = _w.Lord("Aldric");
            MobileParty party = _w.Party(lord, new Vec2(1, 0), 20);
            var talks = _w.Campaign.ConversationManager.Conversations;
            PlayerEncounter.Current = null;
            LocationComplex.Current = null;
            // Each call opens the army screen, right-clicks the party and checks that the screen
            // has closed. The flag goes to the MapScreen constructor.
            void RightClick(bool overlay)
            {
                var screen = new MapScreen(overlay);
                ScreenManager.PushScreen(screen);
                screen.OpenArmyManagement();
                new ArmyManagementItemVM(party).ExecuteCommand("ExecuteRightClick", null);
                Assert.False(screen.IsInArmyManagement);
            }
            // The screen is pushed but army management is never opened. The right-click then
            // starts no encounter, and, as the final total of 3 talks shows, no conversation
            // either.
            ScreenManager.PushScreen(new MapScreen(true));
            new ArmyManagementItemVM(party).ExecuteCommand("ExecuteRightClick", null);
            Assert.Null(PlayerEncounter.Current);

            // Three blocking states follow, each cleared after its right-click: a player encounter
            // with another party, a current menu context, and a location complex. Each gives a
            // conversation with Aldric rather than an encounter, 3 in all.
            PlayerEncounter.Start(PartyBase.MainParty, _w.Party(_w.Lord("Other"), new Vec2(5, 5), 5).Party);
            RightClick(true);
            PlayerEncounter.Current = null;
            _w.Campaign.CurrentMenuContext = new MenuContext();
            RightClick(false);
            _w.Campaign.CurrentMenuContext = null;
            LocationComplex.Current = new LocationComplex();
            RightClick(true);
            LocationComplex.Current = null;
            Assert.Equal(3, talks.Count(t => t.Partner.Character.HeroObject == lord));
            Assert.Null(PlayerEncounter.Current);

            // Once Aldric's party is in a battle, the right-click starts neither an encounter nor
            // a talk and shows a "Hero is busy" inquiry naming him.
            new MapEvent(party.Party, _w.Party(_w.Lord("Enemy", _w.EnemyClan), new Vec2(1, 1), 5).Party);
            RightClick(false);
            Assert.Null(PlayerEncounter.Current);
            Assert.Contains(InformationManager.Inquiries, q => q.TitleText == "Hero is busy" && q.Text.Contains("Aldric"));
            Assert.Equal(3, talks.Count);
        }
    }
}
