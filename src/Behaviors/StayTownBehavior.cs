/*
 * Steers the AI of player-clan parties whose leader holds a "StayTown" order. An hourly AI tick
 * opens a map conversation with such a leader when its faction is at war with the target
 * settlement's faction. The dialog registered at session launch then lets the player drop the
 * order. A postfix on CampaignEventDispatcher.AiHourlyTick adds behavior scores of 99 that send
 * the party to its settlement or against that settlement's last attacker, or hands the order to
 * PartyOrderBuilder, depending on kingdom war state, order.Behavior and party size and wages. A
 * postfix on MobilePartyAi.GetBehaviors holds a party inside its target settlement at peace as
 * long as it has food.
 */
using System;
using System.Linq;
using HarmonyLib;
using PartyAIOverhaulCommands;
using PartyAiOverhaulAndCommands;
using System.Windows.Forms;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_StayTownBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Holds the object created by the most recent Init call.
        /// </summary>
        public static PAO_StayTownBehavior Instance { get; private set; }

        /// <summary>
        /// Each call replaces Instance with a new behavior, so an object from an earlier call no
        /// longer equals Instance.
        /// </summary>
        public static PAO_StayTownBehavior Init()
        {
            Instance = new PAO_StayTownBehavior();
            return Instance;
        }

        public override void RegisterEvents()
        {
            // Non-serialized listeners are not saved with the campaign, so they have to be added
            // again through RegisterEvents in every session.
            CampaignEvents.AiHourlyTickEvent.AddNonSerializedListener(this, AiHourlyTick);
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, GameEarlyLoaded);
        }

        /// <summary>
        /// Nothing is written or read here, so this behavior keeps no save data of its own.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            if (dataStore.IsLoading)
            {

            }
        }

        /// <summary>
        /// Registers the dialog at session launch. The NPC flow leads into the state
        /// "npc_staytown_take", and the player line there answers it, closes the window and runs
        /// CancelOrderConsequence.
        /// </summary>
        private void GameEarlyLoaded(CampaignGameStarter starter)
        {
            Campaign.Current.ConversationManager.AddDialogFlow(CancelOrderNotice());
            starter.AddPlayerLine("pao_staytown_cancel", "npc_staytown_take", "close_window", "Then forget the order to stay there.", null, CancelOrderConsequence);
        }

        #region Under XO War
        /// <summary>
        /// Priority 100 on the "start" state lets this entry compete with other opening lines, but
        /// it is only taken when CancelOrderCondition returns true, and then it jumps to the state
        /// served by the cancel line.
        /// </summary>
        private DialogFlow CancelOrderNotice()
        {
            return DialogFlow.CreateDialogFlow("start", 100)
                .NpcLine(new TextObject("space", null), null, null)
                .Condition(CancelOrderCondition)
                .GotoDialogState("npc_staytown_take");
        }

        /// <summary>
        /// Returns true only when every check passes: a conversation hero exists, shares the main
        /// hero's clan, leads the party it belongs to, holds a StayTown order, and its map faction
        /// is at war with the map faction of the order's target settlement. Any failed check falls
        /// through to false.
        /// </summary>
        public bool CancelOrderCondition()
        {
            if (Hero.OneToOneConversationHero != null)
            {
                if (Hero.OneToOneConversationHero.Clan != null)
                {
                    if (Hero.OneToOneConversationHero.Clan == Hero.MainHero.Clan)
                    {
                        if (Hero.OneToOneConversationHero.PartyBelongedTo != null)
                        {
                            if (Hero.OneToOneConversationHero.PartyBelongedTo.LeaderHero != null)
                            {
                                if (Hero.OneToOneConversationHero.PartyBelongedTo.LeaderHero == Hero.OneToOneConversationHero)
                                {
                                    var order = Hero.OneToOneConversationHero.getOrder();
                                    if (order != null)
                                    {
                                        if (order.Action == "StayTown")
                                        {
                                            if (FactionManager.IsAtWarAgainstFaction(Hero.OneToOneConversationHero.MapFaction, order.TargetSettlement.MapFaction))
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Acts on order.OwnerHero rather than the conversation hero. Text variables are refreshed
        /// from the order before cancelOrder and RemoveCancelOrder run, while the order is still
        /// attached to its owner.
        /// </summary>
        public void CancelOrderConsequence()
        {
            var order = Hero.OneToOneConversationHero.getOrder();
            if (order != null)
            {
                if (order.Action == "StayTown")
                {
                    PartyAiOverhaulCommands.MyTextVariableExtension.PAO_RefreshAllVariable(order);
                    order.OwnerHero.cancelOrder();
                    order.OwnerHero.RemoveCancelOrder();
                }
            }
        }
        #endregion

        /// <summary>
        /// Uses the same filters as the patches below: a hero-led party that is not a caravan or
        /// villager party, not in an army, and in the player clan with a StayTown order. When its
        /// faction is at war with the target's faction, the player is called into a conversation,
        /// where CancelOrderNotice can match.
        /// </summary>
        private void AiHourlyTick(MobileParty mobileParty, PartyThinkParams p)
        {
            if (mobileParty != null)
            {
                if (!mobileParty.IsCaravan && !mobileParty.IsVillager)
                {
                    if (mobileParty.LeaderHero != null)
                    {
                        if (mobileParty.Army == null)
                        {
                            if (mobileParty.LeaderHero.Clan == Clan.PlayerClan)
                            {
                                var order = mobileParty.LeaderHero.getOrder();
                                if (order != null && order.Action == "StayTown")
                                {
                                    // The check that no one-to-one conversation is open keeps this
                                    // from opening another conversation on each hourly tick while
                                    // one is already running.
                                    if (FactionManager.IsAtWarAgainstFaction(mobileParty.MapFaction, order.TargetSettlement.MapFaction) && Hero.OneToOneConversationHero == null)
                                    {
                                        ConversationCharacterData playerconv = new ConversationCharacterData(CharacterObject.PlayerCharacter, PartyBase.MainParty, false, false, false, false, false, false);
                                        ConversationCharacterData heroconv = new ConversationCharacterData(mobileParty.LeaderHero.CharacterObject, mobileParty.Party, true, true, false, false, false, false);
                                        Campaign.Current.ConversationManager.OpenMapConversation(playerconv, heroconv);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the nearest settlement allied with the party's faction that is under raid or
        /// siege and closer than Campaign.AverageDistanceBetweenTwoFortifications, or null if none
        /// qualifies. For example, raided allied settlements at distances 40 and 25, both under the
        /// cutoff, give the one at 25.
        /// </summary>
        private Settlement CheckRaidSiegeTown(MobileParty mobileParty)
        {
            var settlements = Campaign.Current.Settlements;
            Settlement target = null;
            // Starts above any distance that can pass the cutoff, so the first qualifying
            // settlement always replaces it.
            float nearestDistance = 999999;

            foreach (var settlement in settlements)
            {
                if (FactionManager.IsAlliedWithFaction(mobileParty.MapFaction, settlement.MapFaction))
                {
                    float dist = Campaign.Current.Models.MapDistanceModel.GetDistance(mobileParty, settlement);
                    if (dist < Campaign.AverageDistanceBetweenTwoFortifications)
                    {
                        if (settlement.IsUnderRaid || settlement.IsUnderSiege)
                        {
                            if (dist < nearestDistance)
                            {
                                nearestDistance = dist;
                                target = settlement;
                            }
                        }
                    }
                }
            }

            return target;
        }

        /// <summary>
        /// Patches CampaignEventDispatcher.AiHourlyTick through HarmonyManualExtension instead of
        /// an attribute. ManualPatch and UnManualPatch pass the same type and method name, so the
        /// patch can be added and removed as a pair.
        /// </summary>
        public class PAO_StayTown_CampaignEventDispatcherAiHourlyTickPatch
        {
            public static void ManualPatch(Harmony harmony)
            {
                Type declaringType = typeof(PAO_StayTown_CampaignEventDispatcherAiHourlyTickPatch);
                Type baseType = typeof(CampaignEventDispatcher);
                string patchMethodName = "AiHourlyTick";

                HarmonyManualExtension.HarmonyManualPatch(declaringType, harmony, baseType, patchMethodName);
            }

            public static void UnManualPatch(Harmony harmony)
            {
                Type declaringType = typeof(PAO_StayTown_CampaignEventDispatcherAiHourlyTickPatch);
                Type baseType = typeof(CampaignEventDispatcher);
                string patchMethodName = "AiHourlyTick";

                HarmonyManualExtension.UnHarmonyManualPatch(declaringType, harmony, baseType, patchMethodName);
            }

            /// <summary>
            /// Runs after the dispatcher's hourly tick and only adds scores or changes the order.
            /// At war with any kingdom and without EscortParty, a small party with no EngageParty
            /// score is sent to its settlement, or set to patrol once inside. At war with
            /// EscortParty, an enemy lord aiming at the settlement triggers SetStayTown plus an
            /// attack or a move. At peace with EscortParty, such an enemy keeps the party in place
            /// or sends a small party out; otherwise the order turns to patrol.
            /// </summary>
            private static void Postfix(MobileParty party, PartyThinkParams partyThinkParams)
            {
                if (party is not null && partyThinkParams is not null && party.ActualClan == Clan.PlayerClan && party.Army == null && party.LeaderHero is not null) // 군대 안 들어간 애들, 영웅이 있는 애들만
                {
                    var order = party.LeaderHero.getOrder();
                    if (order is not null)
                    {
                        if (order.Action == "StayTown") // 영지 방어 명령을 내려본 적이 있다.
                        {
                            if (CheckKingdomWar())  // 어느 왕국과든 전쟁 상태인가?
                            {
                                if (order.Behavior != AiBehavior.EscortParty)
                                {
                                    // Only EngageParty scores of 1 or more count; lower engage
                                    // scores do not block the StayTown logic.
                                    if (partyThinkParams.AIBehaviorScores.Where(x => x.Item1.AiBehavior == AiBehavior.EngageParty && x.Item2 >= 1f).Count() <= 0) // 교전 명령이 없다면
                                    {
                                        // && binds tighter than ||, so this reads as (no wage
                                        // limit and size test) or (wage limit and size test and
                                        // wage test). For example, with PartySizeLimit 120 the
                                        // limit is 60 members, so 58 passes and 61 fails; with
                                        // PaymentLimit 2000, a TotalWage of 900 passes because it
                                        // is under 1000.
                                        if (party.HasLimitedWage() == false && party.Party.NumberOfAllMembers <= party.Party.PartySizeLimit * 0.5 ||
                                            party.HasLimitedWage() == true && party.Party.NumberOfAllMembers <= party.Party.PartySizeLimit * 0.5 && party.TotalWage <= party.PaymentLimit * 0.5)
                                        {
                                            // Settlements are matched by their name text, not by
                                            // reference, here and in every later location test.
                                            if (party.CurrentSettlement == null || (party.CurrentSettlement != null && party.CurrentSettlement.Name.ToString() != order.TargetSettlement.Name.ToString())) // 부대가 마을에 위치하지 않고, 도착지가 지정마을이 아닌경우에 이동하라.
                                            {
                                                // A score of 99 outweighs ordinary scores, so going
                                                // to the target becomes the party's choice for this
                                                // tick.
                                                partyThinkParams.AddSetBehaviorScore(new AIBehaviorTuple(order.TargetSettlement, AiBehavior.GoToSettlement, false), 99f);
                                                return;
                                            }
                                            else if (party.CurrentSettlement != null && party.CurrentSettlement.Name.ToString() == order.TargetSettlement.Name.ToString())
                                            {
                                                // The party is already inside its target settlement,
                                                // so the order is handed to PartyOrderBuilder's
                                                // patrol setup instead of adding a score.
                                                PartyAIOverhaulCommands.PartyOrder.PartyOrderBuilder.Instance.SetPatrol(order);
                                                return;
                                            }
                                        }
                                    }
                                }
                                else // 만약 약탈된 경우라면 복원시키러 가도록 만든다.
                                {
                                    if (CheckEnemyTargetStayTown(party, order.TargetSettlement)) // 만약 주변에 적부대가 마을로 들어오려는지 체크하라.
                                    {
                                        // SetStayTown runs on every tick in which an enemy aims at
                                        // the settlement, before either score is added.
                                        PartyAIOverhaulCommands.PartyOrder.PartyOrderBuilder.Instance.SetStayTown(order);
                                        if (order.TargetSettlement.IsUnderRaid || order.TargetSettlement.IsUnderSiege)
                                        {
                                            // The settlement's LastAttackerParty becomes the
                                            // engage target, which the party then goes out to
                                            // meet.
                                            partyThinkParams.AddSetBehaviorScore(new AIBehaviorTuple(order.TargetSettlement.LastAttackerParty, AiBehavior.EngageParty, false), 99f);

                                            return;
                                        }
                                        else if (party.CurrentSettlement == null || (party.CurrentSettlement != null && party.CurrentSettlement.Name.ToString() != order.TargetSettlement.Name.ToString()))
                                        {
                                            partyThinkParams.AddSetBehaviorScore(new AIBehaviorTuple(order.TargetSettlement, AiBehavior.GoToSettlement, false), 99f);
                                            return;
                                        }
                                    }
                                }
                            }
                            else // 킹덤 전쟁 상태가 아닌경우, 그냥 태업해놓기.
                            {
                                // At peace, only orders whose Behavior is EscortParty are handled;
                                // other StayTown orders get no score from this patch.
                                if (order.Behavior == AiBehavior.EscortParty) // 영지 지키는 상태
                                {
                                    if (CheckEnemyTargetStayTown(party, order.TargetSettlement)) // 만약 주변에 적부대가 마을로 들어오려는지 체크하라.
                                    {
                                        if ((party.CurrentSettlement != null && party.CurrentSettlement.Name.ToString() == order.TargetSettlement.Name.ToString())) // 부대가 마을에 위치한 경우, 아직 현 위치에 강제로 머물라.
                                        {
                                            // Scoring GoToSettlement for the settlement the party
                                            // already occupies keeps it there while the threat
                                            // lasts.
                                            partyThinkParams.AddSetBehaviorScore(new AIBehaviorTuple(order.TargetSettlement, AiBehavior.GoToSettlement, false), 99f);
                                            return;
                                        }
                                        else
                                        {
                                            // Same size and wage test as in the wartime branch, so
                                            // only a party at or under half its limits leaves to
                                            // intervene.
                                            if (party.HasLimitedWage() == false && party.Party.NumberOfAllMembers <= party.Party.PartySizeLimit * 0.5 ||
                                                party.HasLimitedWage() == true && party.Party.NumberOfAllMembers <= party.Party.PartySizeLimit * 0.5 && party.TotalWage <= party.PaymentLimit * 0.5)
                                            {
                                                if (order.TargetSettlement.IsUnderRaid || order.TargetSettlement.IsUnderSiege)
                                                {
                                                    partyThinkParams.AddSetBehaviorScore(new AIBehaviorTuple(order.TargetSettlement.LastAttackerParty, AiBehavior.EngageParty, false), 99f);
                                                    return;
                                                }
                                                else if (party.CurrentSettlement == null || (party.CurrentSettlement != null && party.CurrentSettlement.Name.ToString() != order.TargetSettlement.Name.ToString()))
                                                {
                                                    partyThinkParams.AddSetBehaviorScore(new AIBehaviorTuple(order.TargetSettlement, AiBehavior.GoToSettlement, false), 99f);
                                                }
                                            }
                                        }
                                    }
                                    else // 만약 약탈이 끝난 경우라면 주둔군으로 순찰을 보냄
                                    {
                                        // No enemy lord targets the settlement any more, so the
                                        // escort order turns into a patrol.
                                        PartyAIOverhaulCommands.PartyOrder.PartyOrderBuilder.Instance.SetPatrol(order);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Shows the flattened exception in a message box. Because the finalizer returns void,
            /// Harmony still rethrows the exception afterwards.
            /// </summary>
            private static void Finalizer(Exception __exception)
            {
                if (__exception is not null)
                {
                    MessageBox.Show(Utils.FlattenException(__exception));
                }
            }

            /// <summary>
            /// Looks at the player clan's map faction, not the party's, and returns true when it is
            /// at war with at least one kingdom.
            /// </summary>
            private static bool CheckKingdomWar()
            {
                int warCount = 0;
                foreach (var kingdom in Kingdom.All)
                {
                    if (FactionManager.IsAtWarAgainstFaction(Clan.PlayerClan.MapFaction, kingdom))
                    {
                        warCount++;
                    }
                }
                return warCount > 0;
            }

            /// <summary>
            /// Returns true as soon as one lord party at war with myParty's faction has the
            /// settlement as its target settlement or short-term target settlement, or has a
            /// short-term target party whose Party is the settlement's Party. Parties with a null
            /// faction are skipped, and with no match the result is false.
            /// </summary>
            private static bool CheckEnemyTargetStayTown(MobileParty myParty, Settlement settlement)
            {
                bool isTargeted = false;
                foreach (var mobileparty in MobileParty.All)
                {
                    if (mobileparty != null)
                    {
                        if (myParty.MapFaction != null)
                        {
                            if (mobileparty.MapFaction != null)
                            {
                                if (mobileparty.IsLordParty)
                                {
                                    if (FactionManager.IsAtWarAgainstFaction(myParty.MapFaction, mobileparty.MapFaction))
                                    {
                                        if ((mobileparty.TargetSettlement != null && mobileparty.TargetSettlement == settlement) || (mobileparty.ShortTermTargetSettlement != null && mobileparty.ShortTermTargetSettlement == settlement) || (mobileparty.ShortTermTargetParty != null && mobileparty.ShortTermTargetParty.Party != null && mobileparty.ShortTermTargetParty.Party == settlement.Party))
                                        {
                                            isTargeted = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return isTargeted;
            }
        }

        /// <summary>
        /// Postfix on MobilePartyAi.GetBehaviors that can overwrite the chosen behavior and target
        /// through the ref parameters.
        /// </summary>
        [HarmonyPatch(typeof(MobilePartyAi), "GetBehaviors")]
        class PAO_StayTown_GetBehaviorsPatch
        {
            /// <summary>
            /// The party is read from the private field "_mobileParty". It uses the same filters as
            /// the hourly tick, but applies only when the party's faction is not at war with the
            /// target's faction and the party is inside the target without EscortParty. The choice
            /// is overwritten only when food is sufficient; otherwise the game's own choice stands,
            /// so the party can leave to find food.
            /// </summary>
            private static void Postfix(MobilePartyAi __instance, ref AiBehavior bestAiBehavior, ref PartyBase behaviorParty, ref Vec2 bestTargetPoint)
            {
                MobileParty mobileParty = null;
                if (__instance != null)
                    mobileParty = Traverse.Create(__instance).Field("_mobileParty").GetValue<MobileParty>();
                if (mobileParty is not null)
                {
                    if (!mobileParty.IsCaravan && !mobileParty.IsVillager)
                    {
                        if (mobileParty.LeaderHero is not null)
                        {
                            if (mobileParty.Army == null)
                            {
                                if (mobileParty.LeaderHero.Clan == Clan.PlayerClan)
                                {
                                    var order = mobileParty.LeaderHero.getOrder();
                                    if (order != null && order.Action == "StayTown") // 영지 방어 명령을 내려본 적이 있다.
                                    {
                                        if (FactionManager.IsAtWarAgainstFaction(mobileParty.MapFaction, order.TargetSettlement.MapFaction) == false)
                                        {
                                            if (mobileParty.CurrentSettlement is not null && mobileParty.CurrentSettlement.Name.ToString() == order.TargetSettlement.Name.ToString())
                                            {
                                                if (order.Behavior != AiBehavior.EscortParty)
                                                {
                                                    if (CheckFood(mobileParty) == false)
                                                    {
                                                        // Pointing GoToSettlement at the current
                                                        // settlement's party and position pins the party
                                                        // where it already is.
                                                        bestAiBehavior = AiBehavior.GoToSettlement;
                                                        behaviorParty = mobileParty.CurrentSettlement.Party;
                                                        bestTargetPoint = mobileParty.CurrentSettlement.Position2D;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            private static void Finalizer(Exception __exception)
            {
                if (__exception is not null)
                {
                    MessageBox.Show(Utils.FlattenException(__exception));
                }
            }

            /// <summary>
            /// Returns true only if food still lasts under 3 days after a buying attempt. For
            /// example, 2 days triggers TryBuyingFood172; if buying raises it to 5 days, the result
            /// is false.
            /// </summary>
            private static bool CheckFood(MobileParty mobileParty)
            {
                bool isShortOfFood = false;
                if (PAO_DivideByZero.Zero_GetNumDaysForFoodToLast(mobileParty) < 3)
                {
                    TryBuyingFood172(mobileParty, mobileParty.CurrentSettlement);
                    if (PAO_DivideByZero.Zero_GetNumDaysForFoodToLast(mobileParty) < 3)
                    {
                        isShortOfFood = true;
                    }
                }

                return isShortOfFood;
            }

            /// <summary>
            /// Target units = RoundRandomized(MinimumDaysFoodToLastWhileBuyingFood × (1.5 in an
            /// army, else 1) × (0.1 + daily use)) minus food already carried, clamped between 0 and
            /// the settlement's total food. For example, 10 days, daily use 2.9 and no army give
            /// 30; carrying 12 leaves 18, and a settlement holding 50 allows all 18.
            /// </summary>
            private static void TryBuyingFood172(MobileParty mobileParty, Settlement settlement)
            {
                int totalFoodAtInventory = mobileParty.TotalFoodAtInventory;
                // FoodChange is negative while food is being eaten, so it is negated; the floor of
                // 0.1 keeps the amount positive for parties that eat nothing.
                float dailyFoodConsumption = MathF.Max(0.1f, -mobileParty.FoodChange);
                int foodToBuy = MBRandom.RoundRandomized((PartyAIOverhaulCommands.Config.Value.MinimumDaysFoodToLastWhileBuyingFood) * ((mobileParty.Army != null) ? 1.5f : 1f) * (0.1f + dailyFoodConsumption)) - totalFoodAtInventory;
                foodToBuy = (int)MathF.Clamp(foodToBuy, 0, settlement.ItemRoster.TotalFood);
                if (mobileParty.Army != null)
                {
                    // In an army the amount shrinks by max(0.22, 1 − (parties × 0.11)²). For
                    // example, 4 parties give 1 − 0.44² ≈ 0.806, so 18 becomes 14.
                    foodToBuy = (int)(foodToBuy * Math.Max(0.22f, 1.0 - Math.Pow(mobileParty.Army.LeaderPartyAndAttachedPartiesCount * 0.11f, 2.0)));
                }
                // Each pass asks PartyFoodBuyingModel for one item and stops when it returns none.
                // A pass whose price exceeds the leader's gold buys nothing but still uses up one
                // unit of the count.
                for (int i = 0; i < foodToBuy; i++)
                {
                    ItemRosterElement itemRosterElement;
                    float price;

                    Campaign.Current.Models.PartyFoodBuyingModel.FindItemToBuy(mobileParty, settlement, out itemRosterElement, out price);

                    if (itemRosterElement.EquipmentElement.Item == null)
                    {
                        break;
                    }
                    if (price <= mobileParty.LeaderHero.Gold)
                    {
                        SellItemsAction.Apply(settlement.Party, mobileParty.Party, itemRosterElement, 1, null);
                    }
                    // A livestock animal counts as MeatCount units. With MeatCount 4, i advances 3
                    // here plus 1 from the loop.
                    if (itemRosterElement.EquipmentElement.Item.HasHorseComponent && itemRosterElement.EquipmentElement.Item.HorseComponent.IsLiveStock)
                    {
                        i += itemRosterElement.EquipmentElement.Item.HorseComponent.MeatCount - 1;
                    }
                }
            }
        }
    }
}
