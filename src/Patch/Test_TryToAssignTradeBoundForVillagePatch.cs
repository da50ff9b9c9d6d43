/*
 * Postfix on the game's internal
 * VillageTradeBoundCampaignBehavior.TryToAssignTradeBoundForVillage, found by name and patched by
 * hand through ManualPatch and UnManualPatch. If the game left a village without a trade bound, it
 * assigns the nearest town of a different faction that is not at war with the village's faction,
 * provided that town is within 150 map distance. Otherwise it assigns the first entry of
 * Settlement.All. TradeBound is written by reflection through Traverse. The finalizer shows any
 * exception in a message box.
 */
using System;
using System.Windows.Forms;
using HarmonyLib;
using PartyAIOverhaulCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using System.Linq;
using TaleWorlds.CampaignSystem.Settlements;
using Helpers;


namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class Test_TryToAssignTradeBoundForVillagePatch
    {
        public static void ManualPatch(HarmonyLib.Harmony harmony)
        {
            // The type is looked up by its full name in the assembly that holds
            // TradeSkillCampaingBehavior; Assembly.GetType returns null when the name is not
            // found.
            var origin = typeof(TradeSkillCampaingBehavior).Assembly.GetType("TaleWorlds.CampaignSystem.CampaignBehaviors.VillageTradeBoundCampaignBehavior");
            HarmonyManualExtension.HarmonyManualPatch(typeof(Test_TryToAssignTradeBoundForVillagePatch), harmony, origin, "TryToAssignTradeBoundForVillage", null);
        }


        public static void UnManualPatch(HarmonyLib.Harmony harmony)
        {
            var origin = typeof(TradeSkillCampaingBehavior).Assembly.GetType("TaleWorlds.CampaignSystem.CampaignBehaviors.VillageTradeBoundCampaignBehavior");
            HarmonyManualExtension.UnHarmonyManualPatch(typeof(Test_TryToAssignTradeBoundForVillagePatch), harmony, origin, "TryToAssignTradeBoundForVillage", null);
        }


        static void Postfix(Village village)
        {
            if (village.TradeBound == null)
            {
                // A candidate must be a town whose faction differs from the village's and is not
                // at war with it; the search is centred on the village's settlement.
                var town = SettlementHelper.FindNearestSettlement((Settlement x) => x.IsTown && x.Town.MapFaction != village.Settlement.MapFaction && !x.Town.MapFaction.IsAtWarWith(village.Settlement.MapFaction), village.Settlement);
                if (town != null && Campaign.Current.Models.MapDistanceModel.GetDistance(town, village.Settlement) <= 150)
                {
                    Traverse.Create(village).Property("TradeBound").SetValue(town);
                }
                else
                {
                    // Used when no such town exists or the nearest one is farther than 150, so
                    // both branches set a trade bound.
                    Traverse.Create(village).Property("TradeBound").SetValue(Settlement.All.First());
                }
            }
        }
        static void Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                MessageBox.Show(Utils.FlattenException(__exception));
            }
        }
    }
}
