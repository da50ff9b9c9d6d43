/*
 * Covers how the mod keeps and restores party orders registered through
 * PartyAICommandsBehavior.RegisterOrder. Orders are set aside while a party is in the player's
 * army and come back when it leaves, and old name-keyed saved orders are converted. Escort orders
 * resume after a battle, and new clan parties without an order open a conversation. Orders and
 * wage limits survive save and load, and a party is revived for an ordered hero. Order() returns
 * the registered instance so that tests can compare what comes back by reference.
 */
using System;
using System.Linq;
using PartyAiOverhaulAndCommands.Behaviors;
using PartyAIOverhaulCommands.src.Behaviours;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using Xunit;

namespace PartyAIOverhaulCommands.Tests
{
    // Kept orders live in a static map keyed by StringId: each test uses its own hero names.
    public class OrderTests
    {
        private static PartyOrder Order(Hero hero, AiBehavior behavior, MobileParty party = null, Settlement settlement = null)
        {
            var order = new PartyOrder { OwnerHero = hero, Behavior = behavior, TargetParty = party, TargetSettlement = settlement };
            PartyAICommandsBehavior.RegisterOrder(hero, order);
            return order;
        }

        /// <summary>
        /// A player-clan lord with no party, placed in the world's town so that revival can form a
        /// party there.
        /// </summary>
        private static Hero InTown(TestWorld w, string name)
        {
            Hero hero = w.Lord(name);
            hero.StayingInSettlement = w.Town;
            return hero;
        }

        [Fact]
        public void OrdersComeBackWhenThePartyLeavesTheArmy()
        {
            var w = new TestWorld();
            Config.Value.ArmyAutoRejoin = true;
            Hero escort = w.Lord("Aeron"), patrol = w.Lord("Bryn"), other = w.Lord("Cai");
            MobileParty ep = w.Party(escort, new Vec2(5, 0), 20), pp = w.Party(patrol, new Vec2(8, 0), 20);
            w.Party(other, new Vec2(9, 0), 20);
            ep.ItemRoster.AddToCounts(DefaultItems.Grain, 50);
            pp.ItemRoster.AddToCounts(DefaultItems.Grain, 50);
            w.Start();
            Order(escort, AiBehavior.EscortParty, w.MainParty);
            PartyOrder patrolOrder = Order(patrol, AiBehavior.PatrolAroundPoint, null, w.Town);
            var vm = new MapScreen(true).OpenArmyManagement();
            vm.AddToCart(ep);
            vm.AddToCart(pp);
            vm.ExecuteDone();
            // Joining the player's army through the army screen clears the escort order and marks
            // it cancelled.
            Assert.True(ep.Army == w.MainParty.Army && escort.getOrder() == null && escort.CheckCancelOrder());

            Order(other, AiBehavior.Hold);
            // A hero who never joins the army has his order stored with OrderSaveTemp, and he is
            // not flagged as cancelled afterwards.
            other.OrderSaveTemp();
            vm = MapScreen.Instance.OpenArmyManagement();
            vm.MarkForRemoval(ep);
            vm.MarkForRemoval(pp);
            vm.ExecuteDone();
            w.Campaign.RunHours(1);

            // An hour after leaving the army, both parties are back on their escort and patrol
            // targets, and the patrol order is the same instance.
            Assert.Equal((AiBehavior.EscortParty, w.MainParty), (ep.DefaultBehavior, ep.TargetParty));
            Assert.Equal((AiBehavior.PatrolAroundPoint, w.Town), (pp.DefaultBehavior, pp.TargetSettlement));
            Assert.Same(patrolOrder, patrol.getOrder());
            Assert.NotNull(escort.getOrder());
            Assert.False(escort.CheckCancelOrder() || other.CheckCancelOrder());
        }

        [Fact]
        public void OldKeptOrdersMoveFromNamesToStringIds()
        {
            var w = new TestWorld();
            Hero live = w.Lord("Dilys"), dead = w.Lord("Emrys");
            dead.ChangeState(Hero.CharacterStates.Dead);
            // The same entry is filed under three names: a living hero, a dead hero and a name
            // that matches no hero.
            var entry = Tuple.Create(new PartyOrder(), ReturnOrderHero.Situation.Party);
            var data = new ReturnOrderHero();
            foreach (string name in new[] { "Dilys", "Emrys", "Nobody" })
                data.TempOrderMap[new TextObject(name)] = entry;
            data.TransferOldToNewData();

            // Only the living hero's entry moves, keyed by his StringId; the others are dropped,
            // and the old map is emptied.
            Assert.Equal(new[] { "dilys" }, data.TempOrderMap2.Keys);
            Assert.Empty(data.TempOrderMap);
        }

        [Fact]
        public void EscortOrdersEscortTheMainPartyAgainAfterABattle()
        {
            var w = new TestWorld();
            Hero a = w.Lord("Fflur"), b = w.Lord("Gethin");
            MobileParty ap = w.Party(a, new Vec2(5, 0), 30), bp = w.Party(b, new Vec2(20, 0), 10);
            MobileParty enemy = w.Party(w.Lord("Hywel", w.EnemyClan), new Vec2(6, 0), 5);
            w.Start();
            PartyOrder oa = Order(a, AiBehavior.EscortParty, w.MainParty), ob = Order(b, AiBehavior.EscortParty, w.MainParty);
            // Both escort orders point their temporary target at the enemy, but only the second
            // lord's party is sent to engage it.
            oa.TempTargetParty = ob.TempTargetParty = enemy;
            bp.Ai.SetMoveEngageParty(enemy);
            // A battle fought by a party without an order leaves the engagement as it is; the
            // battle fought by the first lord, who holds an escort order, sends the second party
            // back to escorting and clears its temporary target.
            new MapEvent(w.Party(w.Lord("Idris"), new Vec2(6, 0), 1).Party, enemy.Party).FinishBattle();
            Assert.Equal(AiBehavior.EngageParty, bp.DefaultBehavior);
            new MapEvent(ap.Party, enemy.Party).FinishBattle();

            Assert.Equal((AiBehavior.EscortParty, w.MainParty), (bp.DefaultBehavior, bp.TargetParty));
            Assert.Null(ob.TempTargetParty);
        }

        [Fact]
        public void NewClanPartyWithoutOrderOpensAConversation()
        {
            var w = new TestWorld();
            w.Start();
            Hero asked = w.Lord("Iestyn"), ordered = w.Lord("Jac"), hadOrder = w.Lord("Lowri");
            // The third hero's order exists before his party does, the second hero's comes after,
            // and the first hero never gets one.
            Order(hadOrder, AiBehavior.Hold);
            foreach (Hero h in new[] { asked, ordered, hadOrder })
                w.Party(h, new Vec2(3, 0), 5);
            Order(ordered, AiBehavior.Hold);
            // While another game state covers the map, no conversation starts.
            Game.Current.GameStateManager.PushState(new GameState());
            w.Campaign.RunHours(1);
            Assert.Empty(w.Campaign.ConversationManager.Conversations);
            Game.Current.GameStateManager.PopState();
            w.Campaign.RunHours(3);

            // Once the map is back, only the hero without an order is asked.
            Assert.Equal(new[] { asked }, w.Campaign.ConversationManager.Conversations.Select(c => c.Partner.Character.HeroObject));

            PartyAICommandsBehavior.Instance.template_map[ordered] = new PartyOrder();
            // When the player takes over a hero, that hero's order, cancel flag and template are
            // all cleared.
            CampaignEvents.OnPlayerCharacterChangedEvent.Invoke(w.MainHero, ordered, ordered.PartyBelongedTo, false);
            Assert.True(ordered.getOrder() == null && !ordered.CheckCancelOrder() && ordered.getTemplate() == null);
        }

        [Fact]
        public void OrdersAndPerpetualOrdersComeBackAfterSaveAndLoad()
        {
            var w = new TestWorld();
            w.Start();
            Hero hero = w.Lord("Mabon");
            PartyOrder order = Order(hero, AiBehavior.Hold);
            hero.SetPartyWageLimit(250);
            DataStore store = w.Campaign.Save();

            // A second started world loads the store, and the hero gets back the same order
            // instance and his wage limit of 250.
            new TestWorld().With(n => n.Start()).Campaign.Load(store);

            Assert.Same(order, hero.getOrder());
            Assert.Equal(250, hero.GetPartyWageLimit());
        }

        [Fact]
        public void HeroWithOrderGetsANewPartyWithHisWageLimit()
        {
            var w = new TestWorld();
            Config.Value.ReviveParty = true;
            Hero hero = w.Lord("Nia");
            MobileParty old = w.Party(hero, new Vec2(5, 0), 10);
            w.Start();
            old.SetWagePaymentLimit(300);
            Order(hero, AiBehavior.Hold);
            // With the hero taken out and the party deactivated he is left partyless in town; a
            // day later a new party forms there with the old limit of 300.
            old.MemberRoster.AddToCounts(hero.CharacterObject, -1);
            old.IsActive = false;
            hero.StayingInSettlement = w.Town;
            w.Campaign.RunDays(1);

            MobileParty revived = hero.PartyBelongedTo;
            Assert.True(revived != null && revived != old && revived.CurrentSettlement == w.Town);
            Assert.Equal(300, revived.PaymentLimit);
        }

        [Fact]
        public void RevivalNeedsTheOptionAnOrderAndRoomAndGovernorsLoseOrders()
        {
            var w = new TestWorld();
            w.Start();
            Hero withOrder = InTown(w, "Owain"), without = InTown(w, "Pryderi"), governor = InTown(w, "Rhys");
            Order(withOrder, AiBehavior.Hold);
            Order(governor, AiBehavior.Hold);
            governor.cancelOrder();
            w.Campaign.RunDays(1);
            // Without ReviveParty no party is formed.
            Assert.Null(withOrder.PartyBelongedTo);

            Config.Value.ReviveParty = true;
            // A commander limit equal to the count of existing war parties leaves no room, so
            // still no party forms.
            w.PlayerClan.CommanderLimit = w.PlayerClan.WarPartyComponents.Count;
            w.Campaign.RunDays(1);
            Assert.Null(withOrder.PartyBelongedTo);

            // With room made, only the ordered hero gets a party; the appointed governor stays
            // partyless and his cancel flag is cleared.
            ChangeGovernorAction.Apply(w.Town.Town, governor);
            w.PlayerClan.CommanderLimit = 5;
            w.Campaign.RunDays(1);
            Assert.NotNull(withOrder.PartyBelongedTo);
            Assert.True(without.PartyBelongedTo == null && governor.PartyBelongedTo == null && !governor.CheckCancelOrder());

            // A wage limit of 0 comes back as 10000 after save and load.
            withOrder.PartyBelongedTo.SetWagePaymentLimit(0);
            w.Campaign.Load(w.Campaign.Save());
            Assert.Equal(10000, withOrder.GetPartyWageLimit());
        }
    }
}
