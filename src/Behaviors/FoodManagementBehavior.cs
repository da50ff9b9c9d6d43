/*
 * Sends player-clan lord parties outside an army to a place selling food when supplies run low. On
 * each AI hourly tick, a party with under three days of food gets a score of 100 for going to the
 * nearest friendly, unraided town or village within 300. That settlement must have enough stock
 * for three days of the party's use. The day count comes from Zero_GetNumDaysForFoodToLast, which
 * falls back to a food count when no day value can be worked out.
 */
using TaleWorlds.CampaignSystem.Settlements;
using System.Linq;
using System;
using static TaleWorlds.CampaignSystem.Party.AiBehavior;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using PartyAIOverhaulCommands;
using TaleWorlds.Core;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class FoodManagementBehavior : CampaignBehaviorBase
    {
        public static FoodManagementBehavior Instance { get; private set; }
        public static FoodManagementBehavior Init()
        {
            Instance = new FoodManagementBehavior();
            return Instance;
        }
        public override void RegisterEvents()
        {
            CampaignEvents.AiHourlyTickEvent.AddNonSerializedListener(this, AiHourlyTick);
        }
        public override void SyncData(IDataStore dataStore)
        {
            if (!dataStore.IsLoading) { }
        }
        private void AiHourlyTick(MobileParty mobileParty, PartyThinkParams p)
        {
            if (mobileParty is null) return;
            if (mobileParty.IsCaravan) return;
            if (mobileParty.IsVillager) return;
            if (!mobileParty.IsLordParty) return;
            if (mobileParty.LeaderHero is null) return;
            if (mobileParty.Army != null) return;       //リーダーの受け取る指令に統合する
            if (mobileParty.LeaderHero.Clan != Clan.PlayerClan) return;

            // Example: 2 days left starts the search, while 3 does not. If no settlement
            // qualifies, no score is added.
            if (mobileParty.Zero_GetNumDaysForFoodToLast()<3 && FindNearestBuyFoodSettlement(mobileParty) is Settlement targetSettlement)
            {
                p.AddSetBehaviorScore(new TaleWorlds.CampaignSystem.AIBehaviorTuple(targetSettlement, GoToSettlement, false), 100f);
            }
        }

        private Settlement FindNearestBuyFoodSettlement(MobileParty mobileParty)
        {
            // Keeps settlements not at war with the party that are unraided towns or villages,
            // sorted nearest first.
            var settlements = v110Helper.FindSettlementsAroundPosition(mobileParty.Position2D, x => !TaleWorlds.CampaignSystem.FactionManager.IsAtWarAgainstFaction(mobileParty.MapFaction, x.MapFaction), 300).Where(x =>
                        x.IsTown && x.IsRaided == false ||
                        x.IsVillage && x.IsRaided == false).OrderBy(x =>
                            Campaign.Current.Models.MapDistanceModel.GetDistance(mobileParty, x));

            // Example: a FoodChange of −4 needs 12. Abs gives the same need whatever the sign, and
            // a FoodChange of 0 needs 0, so the nearest settlement passes.
            float foodForThreeDays = Math.Abs(mobileParty.FoodChange) * 3;
            Settlement targetSettlement = null;
            foreach (var settlement in settlements)
            {
                // The first settlement in distance order with enough food wins; null means none
                // had enough.
                if (settlement.ItemRoster.TotalFood >= foodForThreeDays) { targetSettlement = settlement; break; }
            }
            return targetSettlement;
        }
        /// <summary>
        /// Counts each food item as one, and each head of livestock as its MeatCount.
        /// </summary>
        private int FoodCalc(MobileParty mobileParty)
        {
            int food = 0;
            foreach (ItemRosterElement items in mobileParty.ItemRoster)
            {
                ItemObject item= items.EquipmentElement.Item;
                int amount = items.Amount;
                if (item.HasHorseComponent)
                {
                    if (item.HorseComponent.IsLiveStock)
                    {
                        food += amount * item.HorseComponent.MeatCount;
                    }
                }
                else if (item.IsFood)
                {
                    food += amount;
                }
            }
            return food;
        }
    }

    /// <summary>
    /// GetNumDaysForFoodToLast returns int.MinValue when the days cannot be computed;
    /// in that case the total food in the party's inventory is returned instead.
    /// </summary>
    public static class PAO_DivideByZero
    {
        public static int Zero_GetNumDaysForFoodToLast(this MobileParty mobileParty)
        {
            int days = mobileParty.GetNumDaysForFoodToLast();
            if (days == int.MinValue)
            {
                // TotalFood is an amount of food, not days, so 5 items reads as 5 days in the
                // under-three check.
                days = mobileParty.ItemRoster.TotalFood;
            }
            return days;
        }
    }
}
