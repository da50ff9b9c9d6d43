/*
 * Follows what the mod does when the lord leading a player-clan party dies. The party keeps his
 * size limit for a day, and a map notice and a "Hero died" inquiry appear. A new leader with a
 * lower limit produces one "Too many troops" prompt. The inquiry's actions open an encounter with
 * the party or the clan screen on it, and they wait while another game state covers the map.
 * Limits of disbanding and awaited parties are checked across save and load, and so is removal
 * from the notification view model.
 */
using System.Linq;
using HarmonyLib;
using PartyAiOverhaulAndCommands.Behaviors;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using Xunit;
using Notice = PartyAiOverhaulAndCommands.Behaviors.PAO_NotificationDeathBehavior.DeathNotificationSystem.HeroDiedMapNotification;
using NoticeVM = PartyAiOverhaulAndCommands.Behaviors.PAO_NotificationDeathBehavior.DeathNotificationSystem.HeroDiedNotificationItemVM;

namespace PartyAIOverhaulCommands.Tests
{
    public class LeaderDeathTests
    {
        /// <summary>
        /// Clears any encounter so the inquiry's effect can be seen, and reads the notification
        /// view model from the map screen's private _dataSource field.
        /// </summary>
        private static (TestWorld, MapNotificationVM) Start()
        {
            var world = new TestWorld();
            world.Start();
            PlayerEncounter.Current = null;
            return (world, Traverse.Create(new MapScreen(true).MapNotificationView).Field("_dataSource").GetValue<MapNotificationVM>());
        }

        /// <summary>A party of the player's clan whose leader (level 4: limit 40) died, with its troops.</summary>
        private static MobileParty Orphan(TestWorld world, string name, int troops)
        {
            Hero lord = world.Lord(name).With(h => h.Level = 4);
            MobileParty party = Fed(world.Party(lord, new Vec2(5, 0), troops));
            // The death in battle leaves the party leaderless and raises the notice and the
            // inquiry.
            KillCharacterAction.ApplyByBattle(lord, null);
            return party;
        }

        // with food, so that the mod's food AI leaves them alone
        private static MobileParty Fed(MobileParty party) => party.With(p => p.ItemRoster.AddToCounts(DefaultItems.Grain, 100));

        private static MobileParty Leaderless(TestWorld world, int troops) =>
            LordPartyComponent.CreateLordParty(null, world.Lord("Owner" + troops), new Vec2(5, 0), 0f, null, null).With(p => p.MemberRoster.AddToCounts(TestWorld.Troop, troops));

        private static int Asked(string title) => InformationManager.Inquiries.Count(i => i.TitleText == title);

        [Fact]
        public void LeaderDiesInTheField()
        {
            var (world, _) = Start();
            MobileParty party = Orphan(world, "Beren", 39);

            Assert.Null(party.LeaderHero);
            // The dead lord's limit of 40 stays with the party.
            Assert.Equal(40, party.Party.PartySizeLimit);
            Assert.IsType<Notice>(world.Campaign.CampaignInformationManager.MapNotices.Single());
            InquiryData inquiry = InformationManager.Inquiries.Single();
            Assert.Equal("Hero died", inquiry.TitleText);
            Assert.Contains("Beren, who was leading the party, died.", inquiry.Text);
            // Yes opens an encounter with the party; No opens the clan screen with it selected.
            inquiry.AffirmativeAction();
            Assert.Same(party.Party, PlayerEncounter.Current.EncounteredParty);
            inquiry.NegativeAction();
            Assert.Same(party.Party, Assert.IsType<ClanState>(Game.Current.GameStateManager.ActiveState).InitialSelectedParty);
        }

        [Fact]
        public void TalkAndClanScreenWaitForTheMap()
        {
            var (world, _) = Start();
            MobileParty party = Orphan(world, "Beren", 5);
            InquiryData inquiry = InformationManager.Inquiries.Single();
            // While a clan screen covers the map, both actions wait: no encounter starts and no
            // state is added.
            Game.Current.GameStateManager.PushState(new ClanState(null));
            inquiry.AffirmativeAction();
            inquiry.NegativeAction();
            Assert.Null(PlayerEncounter.Current);
            Assert.Equal(2, Game.Current.GameStateManager.GameStates.Count());

            Game.Current.GameStateManager.PopState();
            // Once the map is back on top, the next hour carries out both delayed actions.
            world.Campaign.RunHours(1);
            Assert.Same(party.Party, PlayerEncounter.Current.EncounteredParty);
            Assert.Same(party.Party, Assert.IsType<ClanState>(Game.Current.GameStateManager.ActiveState).InitialSelectedParty);
            Game.Current.GameStateManager.PopState();
            inquiry.AffirmativeAction(); // an encounter is on: the map conversation opens, with the first troop
            Assert.Same(TestWorld.Troop, world.Campaign.ConversationManager.Conversations.Single().Partner.Character);
        }

        [Fact]
        public void NewLeaderWithALowerLimit()
        {
            var (world, _) = Start();
            MobileParty full = Orphan(world, "Beren", 39), fits = Orphan(world, "Luthien", 10);
            // Both deaths are at hour 0. At hour 23 both parties still have 40, and at hour 24
            // both drop to 20, whether the leader arrived at once or delayed.
            world.Campaign.RunHours(5);
            TeleportHeroAction.ApplyImmediateTeleportToPartyAsPartyLeader(world.Lord("Hurin"), full);
            // An immediate leader with a lower limit is asked about dismissals at once, while the
            // limit itself is not lowered yet.
            Assert.Contains("I will have to dismiss 20 troops", InformationManager.Inquiries.Last(i => i.TitleText == "Too many troops").Text);
            Assert.Equal(40, full.Party.PartySizeLimit);
            TeleportHeroAction.ApplyDelayedTeleportToPartyAsPartyLeader(world.Lord("Turin"), fits);
            world.Campaign.RunHours(18);
            Assert.Equal(40, full.Party.PartySizeLimit);
            Assert.Equal(40, fits.Party.PartySizeLimit);

            world.Campaign.RunHours(1);
            Assert.Equal(20, full.Party.PartySizeLimit);
            Assert.Equal(20, fits.Party.PartySizeLimit);
            // Only the overfull party is asked; 10 troops fit under 20.
            Assert.Equal(1, Asked("Too many troops"));
        }

        [Fact]
        public void DisbandingOrAwaitedPartiesKeepMembersPlusOneAcrossSaveAndLoad()
        {
            var (world, _) = Start();
            MobileParty disbanding = Leaderless(world, 11), awaiting = Leaderless(world, 7), leaderless = Leaderless(world, 4);
            MobileParty full = Orphan(world, "Luthien", 39);
            DisbandPartyAction.StartDisband(disbanding);
            TeleportHeroAction.ApplyDelayedTeleportToPartyAsPartyLeader(world.Lord("Turin"), awaiting);
            // A disbanding or awaited leaderless party gets its member count plus one: 11 gives 12
            // and 7 gives 8.
            Assert.Equal(12, disbanding.Party.PartySizeLimit);
            Assert.Equal(8, awaiting.Party.PartySizeLimit);
            world.Campaign.RunHours(1);
            TeleportHeroAction.ApplyImmediateTeleportToPartyAsPartyLeader(world.Lord("Hurin"), full);
            world.Campaign.RunHours(1);
            Assert.Equal(20, leaderless.Party.PartySizeLimit);

            DataStore store = world.Campaign.Save();
            PAO_NotificationDeathBehavior.Init(); // a store without the mod's data: the load restores what it can
            // From a store without the mod's data, awaited keeps 8, the plain leaderless party
            // gets 4 + 1 = 5, and the orphan falls to 20.
            world.Campaign.Load(new DataStore());
            Assert.Equal(8, awaiting.Party.PartySizeLimit);
            Assert.Equal(5, leaderless.Party.PartySizeLimit);
            Assert.Equal(20, full.Party.PartySizeLimit);

            PAO_NotificationDeathBehavior.Init();
            world.Campaign.Load(store);
            // The saved data brings back the kept 40; hour 2 plus 22 more reaches hour 24, when it
            // drops to 20, and the prompt was shown once in all.
            Assert.Equal(12, disbanding.Party.PartySizeLimit);
            Assert.Equal(40, full.Party.PartySizeLimit);
            world.Campaign.RunHours(22);
            Assert.Equal(20, full.Party.PartySizeLimit);
            Assert.Equal(1, Asked("Too many troops"));
        }

        [Fact]
        public void NoticeItemAsksWhileAwaitingDisbandThenGoes()
        {
            var (world, vm) = Start();
            MobileParty party = Orphan(world, "Beren", 5);
            var item = Assert.IsType<NoticeVM>(vm.NotificationItems.Single());
            // Clicking the notice shows the inquiry again while the party waits, and the item is
            // still listed after 24 hours.
            item.ExecuteAction();
            Assert.Equal(1, Asked("Hero died"));
            world.Campaign.RunHours(1);
            item.ExecuteAction();
            Assert.Equal(2, Asked("Hero died"));
            world.Campaign.RunHours(23);
            Assert.Single(vm.NotificationItems);

            TeleportHeroAction.ApplyImmediateTeleportToPartyAsPartyLeader(world.Lord("Hurin"), party);
            world.Campaign.RunDays(1);
            // A day after a new leader takes the party, the notice item is gone.
            Assert.Empty(vm.NotificationItems);
        }

        [Fact]
        public void RemoveInformationLeavesTheNewest()
        {
            var (world, vm) = Start();
            var notices = Enumerable.Range(0, 3).Select(i => new Notice(world.MainHero, world.MainParty, new TextObject("n" + i))).ToList();
            notices.ForEach(world.Campaign.CampaignInformationManager.NewMapNoticeAdded);
            world.Campaign.CampaignInformationManager.RemoveInformation(1);
            // Only the last of the three notices is left after the removal.
            Assert.Same(notices[2], vm.NotificationItems.Single().Data);
        }
    }
}
