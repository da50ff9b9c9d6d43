/*
 * Extension helpers that set or look up scores in lists of (AIBehaviorTuple, score) pairs, using
 * the tuple as a key. AddSetBehaviorScore reaches the private score list inside PartyThinkParams
 * by reflection. AddUpdate works on a list passed in directly, and FindMaxKeyValue reads the
 * highest score stored for a tuple.
 */
using HarmonyLib;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace PartyAiOverhaulAndCommands
{
    public static class PartyThinkParamsExtension
    {
        /// <summary>
        /// Replaces the score of the first equal tuple and keeps the stored tuple, or appends a new
        /// pair if none matches. Later duplicates of the same tuple are left unchanged.
        /// </summary>
        public static void AddSetBehaviorScore(this PartyThinkParams partyThinkParams, in AIBehaviorTuple aiBehaviorTuple, float score)
        {
            var aiBehaviorScores = Traverse.Create(partyThinkParams).Field("_aiBehaviorScores").GetValue<MBList<(AIBehaviorTuple, float)>>();
            for (int i = 0; i < aiBehaviorScores.Count; i++)
            {
                (AIBehaviorTuple, float) entry = aiBehaviorScores[i];
                if (entry.Item1.Equals(aiBehaviorTuple))
                {
                    aiBehaviorScores[i] = (aiBehaviorScores[i].Item1, score);
                    return;
                }
            }
            aiBehaviorScores.Add((aiBehaviorTuple, score));
        }
    }
    public static class MBListExtension
    {
        public static void AddUpdate(this MBList<(AIBehaviorTuple,float)> list, in AIBehaviorTuple aIBehaviorTuple, float score)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var entry = list[i];

                if (entry.Item1.Equals(aIBehaviorTuple))
                {
                    // Unlike AddSetBehaviorScore, this writes back the passed tuple along with the
                    // new score.
                    list[i] = (aIBehaviorTuple, score);
                    return;
                }
            }
            list.Add((aIBehaviorTuple, score));
        }
    }
    public static class MBReadOnlyListExtension
    {
        public static bool FindMaxKeyValue(this MBReadOnlyList<(AIBehaviorTuple,float)> list, AIBehaviorTuple aiBehaviorTuple, out (AIBehaviorTuple, float) result)
        {
            // Matching pairs are ordered by score from highest to lowest, and only the first is
            // returned. For example, scores 0.4 and 0.9 give 0.9.
            foreach (var item in list.FindAll(x => x.Item1.Equals(aiBehaviorTuple)).OrderByDescending(x => x.Item2))
            {
                result = item;
                return true;
            }
            // With no match, result is the default tuple with score 0 and the method returns
            // false.
            result = (default, 0f);
            return false;
        }
    }
}
