/*
 * When the NoGarrisonParty setting is on, a Harmony prefix skips the game's garrison handling on
 * settlement entry for parties led by player-clan heroes. The behavior class registers no events
 * and saves nothing.
 */
using System;
using HarmonyLib;
using PartyAIOverhaulCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    internal class DisableGarrisonTakeLeave :CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
            
        }

        public override void SyncData(IDataStore dataStore)
        {
            
        }
        [HarmonyPatch(typeof(GarrisonTroopsCampaignBehavior), "OnSettlementEntered")]
        private class DisableGarrisonTakeLeavePatch
        {
            private static bool Prefix(MobileParty mobileParty, Settlement settlement, Hero hero) {
                // Returning false skips the original OnSettlementEntered for this call only. Every
                // other party still runs it unchanged.
                if (Config.Value.NoGarrisonParty && mobileParty != null && mobileParty.LeaderHero != null && mobileParty.LeaderHero.Clan == Clan.PlayerClan)
                {
                    return false;
                }
                return true;
            }
            private static void Finalizer(Exception __exception)
            {
                // Shows any exception from the prefix or the original in a message box. Because
                // the finalizer returns nothing, Harmony rethrows the exception afterwards.
                if (__exception != null) { System.Windows.Forms.MessageBox.Show(Utils.FlattenException(__exception)); }
            }
        }
        
    }
}
