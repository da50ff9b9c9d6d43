/*
 * Holds a campaign behavior with no events and no saved data, along with an extension that trims
 * the map screen's notification list to a given number of items. It reads the private _dataSource
 * field of the map notification view through Harmony's Traverse. It then calls the view model's
 * private RemoveNotificationItem method by reflection.
 */
using HarmonyLib;
using Helpers;
using SandBox.GauntletUI.Map;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapNotificationTypes;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_NotificationRemoveBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
        }
    }

    public static class CampaignInformationManagerExtension
    {
        /// <summary>
        /// Removes items from the front of a copied list. For example, with 7 items and remainCount
        /// 3 it removes indices 0 to 3, leaving the last three. The copy keeps the indices stable
        /// while the live collection shrinks.
        /// </summary>
        public static void RemoveInformation(this CampaignInformationManager manager, int remainCount)
        {
            // Without a map screen there is no notification view, so nothing is done.
            if (MapScreen.Instance != null)
            {
                MapNotificationVM notificationvm = Traverse.Create(MapScreen.Instance.MapNotificationView).Field("_dataSource").GetValue<MapNotificationVM>();
                MBList<MapNotificationItemBaseVM> mbList = notificationvm.NotificationItems.ToMBList();
                if (mbList.Count > remainCount)
                {
                    for (int i = 0; i < mbList.Count - remainCount; i++)
                    {
                        AccessTools.Method(typeof(MapNotificationVM), "RemoveNotificationItem").Invoke(notificationvm, new object[] { mbList[i] });
                    }
                }
            }
        }
    }
}
