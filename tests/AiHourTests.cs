/*
 * Drives the mod's hourly AI scoring through CampaignEventDispatcher.AiHourlyTick on small
 * TestWorld campaigns and reads back the score recorded for one behaviour and target. Each test
 * places settlements and parties on the x axis, starts the world, then changes one condition at a
 * time: enemy strength, map tracking, orders, food, sieges, disbanding or a missing leader. It
 * then checks whether a score appears and what it is. Some tests also run campaign hours or
 * inspect the roster, hero state and messages the tick leaves behind.
 */
using System.Linq;
using PartyAiOverhaulAndCommands;
using PartyAIOverhaulCommands.src.Behaviours;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using Xunit;
using static TaleWorlds.CampaignSystem.Party.AiBehavior;

namespace PartyAIOverhaulCommands.Tests
{
    public class AiHourTests
    {
        /// <summary>
        /// Runs one hourly AI tick for the party and returns the first score the tick recorded for
        /// this behaviour and target. It returns null when none was recorded, so null means "not
        /// considered" while 0 would be a real score. The ??= stores fresh params in p, so the
        /// object the tick filled is the one searched. Callers pass seeded params to see how the
        /// tick treats an existing score. A null target matches only tuples whose Party is null.
        /// </summary>
        private static float? Score(MobileParty party, AiBehavior behavior, Settlement target, PartyThinkParams p = null)
        {
            CampaignEventDispatcher.Instance.AiHourlyTick(party, p ??= new PartyThinkParams(party));
            return p.AIBehaviorScores.Where(s => s.Item1.AiBehavior == behavior && s.Item1.Party == target).Select(s => (float?)s.Item2).FirstOrDefault();
        }

        /// <summary>
        /// Makes the hideout hostile by declaring war between the player's kingdom and a fresh
        /// bandit clan. It then puts a looter party of the given size inside, at (x, 0), and hands
        /// the looters back so a test can resize them.
        /// </summary>
        private static Settlement Hideout(TestWorld world, float x, int troops, out MobileParty looters)
        {
            var bandits = new Clan("looters", "Looters");
            FactionManager.DeclareWar(world.Kingdom, bandits);
            var hideout = new Settlement("hideout", "Hideout", Settlement.Kind.Hideout, bandits, new Vec2(x, 0));
            looters = MobileParty.CreateParty(null, new PlainPartyComponent(), b => { b.ActualClan = bandits; b.MemberRoster.AddToCounts(TestWorld.Troop, troops); });
            EnterSettlementAction.ApplyForParty(looters, hideout);
            return hideout;
        }

        /// <summary>
        /// A village of the given clan at (x, 0), stocked with the given amount of grain.
        /// </summary>
        private static Settlement Village(string name, Clan clan, float x, int grain) =>
            new Settlement(name, name, Settlement.Kind.Village, clan, new Vec2(x, 0)).With(s => s.ItemRoster.AddToCounts(DefaultItems.Grain, grain));

        [Fact]
        public void HideoutWithWeakerBanditsIsAssaulted()
        {
            var world = new TestWorld();
            Settlement hideout = Hideout(world, 8, 5, out MobileParty looters);
            // The party starts at the origin, 8 units from the hideout, with 20 troops against 5
            // looters and 100 grain.
            MobileParty party = world.Party(world.Lord("Beren"), default, 20).With(p => p.ItemRoster.AddToCounts(DefaultItems.Grain, 100));
            world.Start();
            Assert.Equal(99f, Score(party, GoToSettlement, hideout));

            // After three campaign hours the party stands on the attacking side of the looters'
            // map event, and the assault message has been shown.
            world.Campaign.RunHours(3);
            Assert.Contains(looters.MapEvent.AttackerSide.Parties, e => e.Party == party.Party);
            Assert.Contains(InformationManager.Messages, m => m.Information == party.Name + " : Attack on the hideout is underway");
        }

        [Fact]
        public void HideoutRules()
        {
            var world = new TestWorld();
            Settlement hideout = Hideout(world, 5, 30, out MobileParty looters);
            Hero lord = world.Lord("Beren");
            MobileParty party = world.Party(lord, default, 20);
            world.Start();
            Assert.Null(Score(party, GoToSettlement, hideout));   // stronger bandits
            // 30 − 28 leaves 2 looters, and the same party now scores 99 on the hideout.
            looters.MemberRoster.AddToCounts(TestWorld.Troop, -28);
            Assert.Equal(99f, Score(party, GoToSettlement, hideout));
            // Each following step makes the score vanish on its own: the hideout being tracked on
            // the map, an order with a zero hostile-settlement multiplier, then an order with the
            // EscortParty behaviour. The tracker list is cleared before the orders, so tracking
            // plays no part in those two checks.
            var tracked = world.Campaign.VisualTrackerManager.TrackedObjects;
            tracked.Add(hideout);
            Assert.Null(Score(party, GoToSettlement, hideout));
            tracked.Clear();
            PartyAICommandsBehavior.RegisterOrder(lord, new PartyOrder { HostileSettlementsScoreMultiplier = 0 });
            Assert.Null(Score(party, GoToSettlement, hideout));
            PartyAICommandsBehavior.RegisterOrder(lord, new PartyOrder { Behavior = EscortParty });
            Assert.Null(Score(party, GoToSettlement, hideout));

            // A second clan party inside joins its faction's side of the battle already there.
            MobileParty first = world.Party(world.Lord("Arwen"), default, 20, hideout);
            MobileParty second = world.Party(world.Lord("Elros"), default, 20, hideout);
            // Both parties already inside score 101 for the assault, above the 99 given from
            // outside. The second one's tick adds no battle of its own.
            Assert.Equal(101f, Score(first, AssaultSettlement, hideout));
            Assert.Equal(101f, Score(second, AssaultSettlement, hideout));
            Assert.Same(first.MapEventSide, second.MapEventSide);
            Assert.Single(world.Campaign.MapEventManager.MapEvents);
        }

        [Fact]
        public void HungryPartyGoesToNearestSettlementWithFood()
        {
            var world = new TestWorld();
            // Seen from the party at the origin, the villages stand at 5, 6, 7 and 20. The raided
            // one, the enemy clan's one (hostile once war is declared below) and the one with a
            // single grain are all passed over, so the farthest, rich village is the one scored
            // 100.
            Village("raided", world.PlayerClan, 5, 100).IsRaided = true;
            Village("hostile", world.EnemyClan, 6, 100);
            Village("poor", world.PlayerClan, 7, 1);
            Settlement village = Village("rich", world.PlayerClan, 20, 100);
            FactionManager.DeclareWar(world.Kingdom, world.EnemyKingdom);
            // 19 troops plus the lord, whose only food is 2 grain.
            MobileParty party = world.Party(world.Lord("Beren"), default, 19).With(p => p.ItemRoster.AddToCounts(DefaultItems.Grain, 2));
            world.Start();
            Assert.Equal(100f, Score(party, GoToSettlement, village));
            village.ItemRoster.AddToCounts(DefaultItems.Grain, -99);   // nowhere in reach holds 3 days of food: no score
            Assert.Null(Score(party, GoToSettlement, null));
            // With 2 + 3 = 5 grain the party no longer scores the rich village.
            party.ItemRoster.AddToCounts(DefaultItems.Grain, 3);
            Assert.Null(Score(party, GoToSettlement, village));

            // No men: the days cannot be computed (int.MinValue), the 5 grain count instead.
            Hero lord = world.Lord("Elros");
            MobileParty empty = world.Party(lord, default, 0).With(p => { p.MemberRoster.AddToCounts(lord.CharacterObject, -1); p.ItemRoster.AddToCounts(DefaultItems.Grain, 5); });
            // Even the world's town gets no score from this empty party.
            Assert.Null(Score(empty, GoToSettlement, world.Town));
        }

        [Fact]
        public void EnemyLeaderIsRemovedAndHisPartyDisbands()
        {
            var world = new TestWorld();
            Hero enemy = world.Lord("Enemy", world.EnemyClan);
            // The last argument makes the enemy-clan lord the leader of this party, which is
            // created at (5, 0).
            MobileParty party = LordPartyComponent.CreateLordParty(null, world.Lord("Beren"), new Vec2(5, 0), 0f, null, enemy);
            FactionManager.DeclareWar(world.Kingdom, world.EnemyKingdom);
            world.Start();
            Hero fugitive = null;
            CampaignEvents.CharacterBecameFugitive.AddNonSerializedListener(this, h => fugitive = h);
            // The score is not checked here, only the tick's side effects: the roster is emptied,
            // the party loses its leader and disbands, the enemy lord turns fugitive with the
            // event raised, and a red message names him.
            Score(party, Hold, null);

            Assert.Equal(0, party.MemberRoster.TotalManCount);
            Assert.Null(party.LeaderHero);
            Assert.True(party.IsDisbanding);
            Assert.Equal(Hero.CharacterStates.Fugitive, enemy.HeroState);
            Assert.Same(enemy, fugitive);
            Assert.Contains(InformationManager.Messages, m => m.Information.StartsWith(party.Name + " : Enemy : An enemy lord has been detected") && m.Color.Equals(Colors.Red));
        }

        [Fact]
        public void OverloadedNewPartyLosesGrain()
        {
            var world = new TestWorld();
            world.Start();
            Hero lord = world.Lord("Beren");
            // Each call builds a fresh lord party of 2 troops and 50 grain, plus the given number
            // of stones.
            MobileParty New(int stones) => MobileParty.CreateParty(null, new LordPartyComponent(lord, lord), p =>
                { p.MemberRoster.AddToCounts(TestWorld.Troop, 2); p.ItemRoster.AddToCounts(DefaultItems.Grain, 50); p.ItemRoster.AddToCounts(new ItemObject("stone", "Stone", 100f, 1, false), stones); });
            MobileParty light = New(0), heavy = New(1);

            // Creation cuts the light party's 50 grain to 3 and the heavy one's to none. Only the
            // heavy party gets a warning; the light one gets no message at all.
            Assert.Equal(3, light.ItemRoster.TotalFood);
            Assert.Equal(0, heavy.ItemRoster.TotalFood);   // the stone alone is more than it can carry
            Assert.Equal(new[] { heavy.Name + " : heavy!" }, InformationManager.Messages.Select(m => m.Information));
        }

        [Fact]
        public void SmallPartyFleesToRecruit()
        {
            var world = new TestWorld();
            Settlement village = Village("village", world.PlayerClan, 10, 0);
            // The village holds no grain and has one notable, with the test troop in his first
            // volunteer slot.
            village.Notables.Add(new Hero("notable", "Notable", null, false).With(n => n.VolunteerTypes[0] = TestWorld.Troop));
            // An enemy party of 8 troops stands at (3, 0), and war is declared so that it is
            // hostile.
            world.Party(world.Lord("Enemy", world.EnemyClan), new Vec2(3, 0), 8);
            FactionManager.DeclareWar(world.Kingdom, world.EnemyKingdom);
            MobileParty party = world.Party(world.Lord("Beren"), default, 5);
            world.Start();
            // The 6 men (5 troops and the lord) at the origin score 100 for going to the village.
            // A party already inside scores the same 100 for DoOperation instead.
            Assert.Equal(100f, Score(party, GoToSettlement, village));

            MobileParty inside = world.Party(world.Lord("Elros"), default, 5, village);
            Assert.Equal(100f, Score(inside, DoOperation, village));
            party.MemberRoster.AddToCounts(TestWorld.Troop, 5);   // 11 men: too strong to flee
            Assert.Null(Score(party, GoToSettlement, village));
        }

        [Fact]
        public void DisbandingPartyGoesToNearerTownOrCastle()
        {
            var world = new TestWorld();
            var castle = new Settlement("castle", "Castle", Settlement.Kind.Castle, world.PlayerClan, new Vec2(35, 0));
            Settlement village = Village("village", world.PlayerClan, 45, 100);
            // The disbanding party at 40 has the castle at 35 and the village at 45, and it scores
            // 101 for the castle.
            MobileParty party = world.Party(world.Lord("Beren"), new Vec2(40, 0), 19).With(p => p.IsDisbanding = true);
            world.Start();
            Assert.Equal(101f, Score(party, GoToSettlement, castle));

            // Once the castle is under siege, the same 101 goes to the world's town instead.
            castle.SiegeEvent = new SiegeEvent(null);
            Assert.Equal(101f, Score(party, GoToSettlement, world.Town));
            // Waiting for disband (leaderless): a village best score is rewritten, a castle one is not.
            MobileParty leaderless = world.Party(world.Lord("Elros"), new Vec2(40, 0), 5).With(p => p.RemovePartyLeader());
            world.Campaign.RunHours(1);
            // Fresh params that already hold a 50 GoToSettlement score for s, so the tick works on
            // an existing best score.
            PartyThinkParams Seeded(Settlement s) => new PartyThinkParams(leaderless).With(p => p.AddSetBehaviorScore(new AIBehaviorTuple(s, GoToSettlement), 50f));
            // A seeded village gives the town 51, one above the seeded 50. A seeded castle leaves
            // the town unscored.
            Assert.Equal(51f, Score(leaderless, GoToSettlement, world.Town, Seeded(village)));
            Assert.Null(Score(leaderless, GoToSettlement, world.Town, Seeded(castle)));
        }
    }
}
