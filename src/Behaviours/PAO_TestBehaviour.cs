/*
 * Campaign behaviour that registers no event listeners and writes no save data, so adding it to a
 * campaign changes nothing in play.
 */
using TaleWorlds.CampaignSystem;
using System.Windows.Forms;
using PartyAIOverhaulCommands;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using SandBox.CampaignBehaviors;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using Helpers;
using System.Security.Policy;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_TestBehavior : CampaignBehaviorBase
    {


        public override void RegisterEvents()
        {

        }

        public override void SyncData(IDataStore dataStore)
        {

        }
    }
}
