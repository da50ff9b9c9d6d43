/*
 * Checks how a registered stay-town order steers one lord party. Each test builds a world through
 * Make, which starts the campaign and then registers either a guarding order or, with SetPatrol
 * applied on top, a patrolling one. Score runs one hourly AI tick and reads back the score given
 * to one behavior and target. Whole-hour runs check the resulting moves, purchases and
 * conversations.
 */
using System.Linq;
using PartyAiOverhaulAndCommands;
using PartyAiOverhaulAndCommands.Behaviors;
using PartyAIOverhaulCommands.src.Behaviours;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using Xunit;
using Builder = PartyAIOverhaulCommands.PartyOrder.PartyOrderBuilder;

namespace PartyAIOverhaulCommands.Tests
{
    public class StayTownTests
    {
        /// <summary>
        /// When guarding is true the order stays as SetStayTown left it; when false, SetPatrol is
        /// also applied. The lord gets 1000 gold and the party gets nine troops plus as much grain
        /// as food. The order is registered only after Start has run.
        /// </summary>
        private static (TestWorld, MobileParty, PartyOrder) Make(bool guarding, Vec2 position, bool inTown = false, int food = 20)
        {
            var w = new TestWorld();
            Hero lord = w.Lord("Garios").With(h => h.Gold = 1000);
            MobileParty party = w.Party(lord, position, 9, inTown ? w.Town : null).With(p => p.ItemRoster.AddToCounts(DefaultItems.Grain, food));
            w.Start();
            var order = new PartyOrder { OwnerHero = lord, OwnerParty = party, TargetSettlement = w.Town };
            Builder.Instance.SetStayTown(order);
            if (!guarding) Builder.Instance.SetPatrol(order);
            PartyAICommandsBehavior.RegisterOrder(lord, order);
            return (w, party, order);
        }

        /// <summary>
        /// A positive engage seeds an EngageParty score before the tick, standing for the party
        /// already wanting to fight. The result is the first score whose behavior and party both
        /// match. FirstOrDefault yields 0 when the tick added none, so an assert of 0 means no such
        /// score was set.
        /// </summary>
        private static float Score(MobileParty party, AiBehavior behavior, IMapPoint target, float engage = 0f)
        {
            var p = new PartyThinkParams(party);
            if (engage > 0f) p.AddSetBehaviorScore(new AIBehaviorTuple(party, AiBehavior.EngageParty), engage);
            CampaignEventDispatcher.Instance.AiHourlyTick(party, p);
            return p.AIBehaviorScores.Where(x => x.Item1.AiBehavior == behavior && x.Item1.Party == target).Select(x => x.Item2).FirstOrDefault();
        }

        /// <summary>
        /// Enemy parties start at (100, 0) with 30 troops, far from the town at the origin, so only
        /// the targets a test sets on them link them to the town.
        /// </summary>
        private static MobileParty Enemy(TestWorld w, Clan clan) => w.Party(w.Lord("Caladog", clan), new Vec2(100, 0), 30);

        [Fact]
        public void PatrolOrderAtWarTakesTheHalfFullPartyIntoItsTownAndKeepsItThere()
        {
            var (w, party, order) = Make(false, new Vec2(20, 0));
            FactionManager.DeclareWar(w.Kingdom, w.EnemyKingdom);
            // Eight hours are enough for a party starting 20 units out to reach the town and
            // settle into a patrol.
            w.Campaign.RunHours(8);

            Assert.Equal(w.Town, party.CurrentSettlement);
            Assert.Equal(AiBehavior.PatrolAroundPoint, order.Behavior);
        }

        [Fact]
        public void AtWarPatrolModeGoesToTheTownOnlyWhenHalfFullWithinWageAndNotEngaging()
        {
            var (w, party, order) = Make(false, new Vec2(20, 0));
            FactionManager.DeclareWar(w.Kingdom, w.EnemyKingdom);
            Assert.Equal(99f, Score(party, AiBehavior.GoToSettlement, w.Town));
            Assert.Equal(0f, Score(party, AiBehavior.GoToSettlement, w.Town, engage: 5f));
            // A limit of 30 is too low for the order to send the party to the town, while 40 is
            // enough.
            party.SetWagePaymentLimit(30);
            Assert.Equal(0f, Score(party, AiBehavior.GoToSettlement, w.Town));
            party.SetWagePaymentLimit(40);
            Assert.Equal(99f, Score(party, AiBehavior.GoToSettlement, w.Town));
            // One more troop takes the party past what the order counts as half full, and the
            // score drops again.
            party.MemberRoster.AddToCounts(TestWorld.Troop, 1);
            Assert.Equal(0f, Score(party, AiBehavior.GoToSettlement, w.Town));

            party.MemberRoster.AddToCounts(TestWorld.Troop, -1);
            // Once the party is inside with the move already set, no new GoToSettlement score is
            // added and its default behavior stays a patrol.
            EnterSettlementAction.ApplyForParty(party, w.Town);
            party.Ai.SetMoveGoToSettlement(w.Town);
            Assert.Equal(0f, Score(party, AiBehavior.GoToSettlement, w.Town));
            Assert.Equal(AiBehavior.PatrolAroundPoint, party.DefaultBehavior);
        }

        [Fact]
        public void AtWarGuardingModeAnswersAnEnemyLordHeadingForTheTown()
        {
            var (w, party, order) = Make(true, new Vec2(20, 0));
            FactionManager.DeclareWar(w.Kingdom, w.EnemyKingdom);
            MobileParty enemy = Enemy(w, w.EnemyClan);
            // An enemy whose only target is the party itself does not draw the guard back. Either
            // settlement target pointing at the town does.
            enemy.ShortTermTargetParty = party;
            Assert.Equal(0f, Score(party, AiBehavior.GoToSettlement, w.Town));
            enemy.TargetSettlement = w.Town;
            Assert.Equal(99f, Score(party, AiBehavior.GoToSettlement, w.Town));
            enemy.TargetSettlement = null;
            enemy.ShortTermTargetSettlement = w.Town;
            Assert.Equal(99f, Score(party, AiBehavior.GoToSettlement, w.Town));

            // Both a raid and a siege draw an engage score, as long as the town names this enemy
            // as its last attacker.
            w.Town.LastAttackerParty = enemy;
            w.Town.IsUnderRaid = true;
            Assert.Equal(99f, Score(party, AiBehavior.EngageParty, enemy));
            w.Town.IsUnderRaid = false;
            w.Town.SiegeEvent = new SiegeEvent(enemy);
            Assert.Equal(99f, Score(party, AiBehavior.EngageParty, enemy));
            // After a real hour the engage score has become the party's actual target.
            w.Campaign.RunHours(1);
            Assert.Equal(enemy, party.TargetParty);
        }

        [Fact]
        public void WithoutWarGuardingStaysOrReturnsWhileAnEnemyHeadsThereElsePatrols()
        {
            var (w, party, order) = Make(true, new Vec2(20, 0));
            // The rebel clan is made without a kingdom, so the two kingdoms stay at peace while
            // this clan is still hostile.
            var rebels = new Clan("rebels", "Rebels");
            FactionManager.DeclareWar(w.Kingdom, rebels);
            MobileParty enemy = Enemy(w, rebels).With(p => p.TargetSettlement = w.Town);
            Assert.Equal(99f, Score(party, AiBehavior.GoToSettlement, w.Town));
            w.Town.IsUnderRaid = true;
            w.Town.LastAttackerParty = enemy;
            Assert.Equal(99f, Score(party, AiBehavior.EngageParty, enemy));
            // One extra troop stops the guard from engaging the raider, yet a party already inside
            // still scores staying in the town.
            party.MemberRoster.AddToCounts(TestWorld.Troop, 1);
            Assert.Equal(0f, Score(party, AiBehavior.EngageParty, enemy));
            EnterSettlementAction.ApplyForParty(party, w.Town);
            Assert.Equal(99f, Score(party, AiBehavior.GoToSettlement, w.Town));

            // When no enemy heads for the town any more, a single tick switches the order itself
            // to patrolling.
            enemy.TargetSettlement = null;
            Score(party, AiBehavior.GoToSettlement, w.Town);
            Assert.Equal(AiBehavior.PatrolAroundPoint, order.Behavior);
        }

        [Fact]
        public void AtPeaceInItsTownThePatrolBuysFoodAndStaysWhileItLasts()
        {
            // The party starts inside the town with no food, and the town holds 50 grain. No
            // campaign hours run before these asserts.
            var (w, party, order) = Make(false, default, inTown: true, food: 0);
            w.Town.ItemRoster.AddToCounts(DefaultItems.Grain, 50);
            party.Ai.GetBehaviors(out AiBehavior behavior, out PartyBase target, out Vec2 point);

            Assert.Equal((AiBehavior.GoToSettlement, w.Town.Party, w.Town.Position2D), (behavior, target, point));
            // The party bought 3 grain: the lord paid 1000 - 970 = 30 gold, the town holds those
            // 30, and its grain fell from 50 to 47.
            Assert.Equal(3, party.ItemRoster.TotalFood);
            Assert.Equal((970, 30, 47), (order.OwnerHero.Gold, w.Town.Town.Gold, w.Town.ItemRoster.TotalFood));

            // With no food left in either the party or the town, the party no longer heads for the
            // town.
            party.ItemRoster.AddToCounts(DefaultItems.Grain, -3);
            w.Town.ItemRoster.AddToCounts(DefaultItems.Grain, -47);
            party.Ai.GetBehaviors(out behavior, out target, out point);
            Assert.NotEqual((AiBehavior.GoToSettlement, w.Town.Party), (behavior, target));
        }

        [Fact]
        public void AtWarWithTheTargetsFactionTheLeaderIsCalledAndMayDropTheOrder()
        {
            var (w, party, order) = Make(false, default, inTown: true);
            PAO_StayTownBehavior behavior = PAO_StayTownBehavior.Instance;
            Hero.OneToOneConversationHero = order.OwnerHero;
            // At peace, talking to the order's owner gives no reason to cancel.
            Assert.False(behavior.CancelOrderCondition());

            w.Town.OwnerClan = w.EnemyClan;
            FactionManager.DeclareWar(w.Kingdom, w.EnemyKingdom);
            // With the town now owned by a clan at war with the kingdom, talking to the player
            // still does not meet the condition.
            Hero.OneToOneConversationHero = w.MainHero;
            Assert.False(behavior.CancelOrderCondition());
            Hero.OneToOneConversationHero = null;
            ConversationManager talks = w.Campaign.ConversationManager;
            // With no conversation running, an hour's tick opens one with the order's owner that
            // offers a single player line.
            w.Campaign.RunHours(1);
            Assert.Equal(order.OwnerHero.CharacterObject, talks.Conversations.Single().Partner.Character);
            ConversationSentence cancel = Assert.Single(talks.PlayerLines);
            Assert.Equal("npc_staytown_take", cancel.InputToken);

            talks.ChoosePlayerLine(cancel);
            // Choosing that line removes the order, so the next hour opens no second conversation.
            Assert.Null(order.OwnerHero.getOrder());
            Assert.False(order.OwnerHero.CheckCancelOrder());
            w.Campaign.RunHours(1);
            Assert.Single(talks.Conversations);
        }
    }
}
