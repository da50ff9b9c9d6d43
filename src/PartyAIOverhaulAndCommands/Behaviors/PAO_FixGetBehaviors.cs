/*
 * Campaign behavior with no event handlers and nothing to save; SyncData only reads IsLoading.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_FixGetBehaviors : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {

        }

        public override void SyncData(IDataStore dataStore)
        {
            _ = dataStore.IsLoading;
        }
    }
}
