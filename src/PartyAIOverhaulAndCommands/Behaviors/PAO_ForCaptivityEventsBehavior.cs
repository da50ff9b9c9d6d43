/*
 * Checks whether a hero is held as a captive in a brothel kept by another loaded campaign
 * behavior. That behavior's data is read entirely through reflection, by field names.
 * MissingNonReleaseHeroCheckCondition finds the behavior whose type name is CEBrothelBehavior. It
 * then uses BrothelFind to locate the record for the hero's current settlement and searches that
 * record's CaptiveProstitutes list.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using HarmonyLib;
using System.Windows.Forms;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Localization;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_ForCaptivityEventsBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {

        }

        public override void SyncData(IDataStore dataStore)
        {
            _ = dataStore.IsLoading;
        }

        /// <summary>
        /// Returns false when that behavior is absent, its list is null, or the hero's settlement
        /// has no record.
        /// </summary>
        public static bool MissingNonReleaseHeroCheckCondition(Hero hero)
        {
            List<CampaignBehaviorBase> behaviors = Traverse.Create(Campaign.Current.CampaignBehaviorManager).Field("_campaignBehaviors")
                .GetValue() as List<CampaignBehaviorBase>;

            CampaignBehaviorBase brothelBehavior = null;
            foreach (var behavior in behaviors)
            {
                if (behavior.GetType().Name == "CEBrothelBehavior")
                {
                    brothelBehavior = behavior;
                    break;
                }
            }

            if(brothelBehavior != null)
            {
                var brothelList = Traverse.Create(brothelBehavior).Field("_brothelList").GetValue();

                if (brothelList != null)
                {
                    var brothel = BrothelFind(brothelList, hero.CurrentSettlement);

                    if (brothel != null)
                    {
                        var captiveProstitutes = Traverse.Create(brothel).Field("CaptiveProstitutes").GetValue<List<CharacterObject>>();
                        // Matches by StringId, not by reference, between each CharacterObject and
                        // the hero.
                        if (captiveProstitutes.FindIndex(x => x.StringId == hero.StringId) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static object BrothelFind(object brothelList, Settlement currentSettlement)
        {
            // Reads the List<T> internals, the _items backing array and Count, so records can be
            // walked without knowing their type. Only the first Count slots hold entries.
            Array items = Traverse.Create(brothelList).Field("_items").GetValue() as Array;
            int count = Traverse.Create(brothelList).Property("Count").GetValue<int>();
            for (int i = 0; i < count; i++)
            {
                var item = items.GetValue(i);

                // A hero outside any settlement passes null, which makes every record fail this
                // test.
                if (Traverse.Create(item).Field("Settlement").GetValue<Settlement>() != null && currentSettlement != null)
                {
                    // Settlements are matched by StringId, and the first matching record is
                    // returned.
                    if (Traverse.Create(item).Field("Settlement").GetValue<Settlement>().StringId == currentSettlement.StringId)
                    {
                        return item;
                    }
                }
            }

            return null;
        }
    }
}
