/*
 * A campaign behavior that registers no events and saves no data; it exists to host static search
 * helpers. The two search methods walk the engine's locatable lookup within a radius of a position
 * and yield only the items the filter accepts. LinkEnumerable joins several sequences into one.
 */
using System;
using System.Collections.Generic;
using PartyAIOverhaulCommands.src.Behaviours;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.SaveSystem;
using HarmonyLib;

namespace PartyAiOverhaulAndCommands
{
    public class v110Helper : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
            _ = dataStore.IsLoading;
        }

        /// <summary>
        /// This is an iterator, so the search starts only when the result is enumerated. Each party
        /// is tested with func as it is reached.
        /// </summary>
        public static IEnumerable<MobileParty> FindMobilePartyAroundPosition(Vec2 position, Func<MobileParty,bool> func, float radius)
        {
            LocatableSearchData<MobileParty> locatableData = MobileParty.StartFindingLocatablesAroundPosition(position, radius);
            // FindNextLocatable advances the search state passed by ref and returns null once the
            // search is exhausted, which ends the loop.
            for (MobileParty mobileParty = MobileParty.FindNextLocatable(ref locatableData); mobileParty != null; mobileParty = MobileParty.FindNextLocatable(ref locatableData))
            {
                if (func.Invoke(mobileParty))
                {
                    yield return mobileParty;
                }
            }
        }

        public static IEnumerable<Settlement> FindSettlementsAroundPosition(Vec2 position, Func<Settlement, bool> func, float radius)
        {
            LocatableSearchData<Settlement> locatableData = Settlement.StartFindingLocatablesAroundPosition(position, radius);
            for (Settlement settlement = Settlement.FindNextLocatable(ref locatableData); settlement != null; settlement = Settlement.FindNextLocatable(ref locatableData))
            {
                if (func.Invoke(settlement))
                {
                    yield return settlement;
                }
            }
        }

        /// <summary>
        /// Lazily yields every item of each sequence, in argument order. Duplicates are kept, and a
        /// null sequence throws when it is reached.
        /// </summary>
        public static IEnumerable<T> LinkEnumerable<T>(params IEnumerable<T>[] list) where T : class
        {
            foreach (IEnumerable<T> enumerable in list)
            {
                foreach (T t in enumerable)
                {
                    yield return t;
                }
            }
        }
    }
}
