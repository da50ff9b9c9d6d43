/*
 * Postfix for the encounter menu's surrender condition, applied and removed by hand through
 * ManualPatch and UnManualPatch rather than by attribute. After the game computes the condition,
 * it sets the result true when the troop sacrifice model returns a negative count or more troops
 * than the main party's regular members. The finalizer shows any exception in a message box.
 */
using System;
using System.Windows.Forms;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using PartyAIOverhaulCommands;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class Test_ArmyBattleMenuStuckPatch
    {
        public static void ManualPatch(HarmonyLib.Harmony harmony)
        {
            var origin = typeof(EncounterGameMenuBehavior);
            HarmonyManualExtension.HarmonyManualPatch(typeof(Test_ArmyBattleMenuStuckPatch), harmony, origin, "game_menu_encounter_surrender_on_condition", null);
        }


        public static void UnManualPatch(HarmonyLib.Harmony harmony)
        {
            var origin = typeof(EncounterGameMenuBehavior);
            HarmonyManualExtension.UnHarmonyManualPatch(typeof(Test_ArmyBattleMenuStuckPatch), harmony, origin, "game_menu_encounter_surrender_on_condition", null);
        }


        /// <summary>
        /// It can only raise the result from false to true. Example: a sacrifice count of 12 with 8
        /// regular members, or a count of -1, sets it true; a count of 5 with 8 members leaves the
        /// game's result as it was.
        /// </summary>
        static void Postfix(EncounterGameMenuBehavior __instance, ref bool __result, MenuCallbackArgs args)
        {
            int numberOfTroopsSacrificedForTryingToGetAway = Campaign.Current.Models.TroopSacrificeModel.GetNumberOfTroopsSacrificedForTryingToGetAway(PlayerEncounter.Current.PlayerSide, PlayerEncounter.Battle);
            int numberOfRegularMembers = PartyBase.MainParty.NumberOfRegularMembers;
            if (numberOfTroopsSacrificedForTryingToGetAway < 0 || numberOfRegularMembers < numberOfTroopsSacrificedForTryingToGetAway)
            {
                __result = true;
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
