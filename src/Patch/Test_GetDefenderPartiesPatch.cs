/*
 * Replaces Town.GetDefenderParties. The prefix returns false so the game's method body is skipped,
 * and the postfix, an iterator, returns the sequence that becomes the result. The original result
 * arrives as values and is not read. The sequence always starts with the settlement's own party,
 * followed by qualifying parties inside the settlement. The finalizer shows any exception in a
 * message box.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using System.Windows.Forms;
using PartyAIOverhaulCommands;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    [HarmonyPatch(typeof(Town), nameof(Town.GetDefenderParties))]
    public class Test_GetDefenderPartiesPatch
    {
        static bool Prefix()
        {
            return false;
        }

        static IEnumerable<PartyBase> Postfix(IEnumerable<PartyBase> values, Town __instance, MapEvent.BattleTypes battleType)
        {
            yield return __instance.Settlement.Party;
            foreach (MobileParty mobileParty in __instance.Settlement.Parties)
            {
                // With no siege event or besieger, no party passes, so only the settlement's own
                // party is yielded. Otherwise a party qualifies if it is active, at war with the
                // besieger's faction, and not a villager or caravan. Militia qualify only when the
                // town is not rebellious and the battle is not a sally out.
                if (__instance != null && !(__instance.Settlement == null) && __instance.Settlement.SiegeEvent != null && __instance.Settlement.SiegeEvent.BesiegerCamp != null && __instance.Settlement.SiegeEvent.BesiegerCamp.BesiegerParty != null && __instance.Settlement.SiegeEvent.BesiegerCamp.BesiegerParty.MapFaction != null && mobileParty != null && mobileParty.MapFaction != null && mobileParty.Party != null && mobileParty.MapFaction.IsAtWarWith(__instance.Settlement.SiegeEvent.BesiegerCamp.BesiegerParty.MapFaction) && mobileParty.IsActive && !mobileParty.IsVillager && !mobileParty.IsCaravan && (!mobileParty.IsMilitia || (!__instance.InRebelliousState && battleType != MapEvent.BattleTypes.SallyOut)))
                {
                    yield return mobileParty.Party;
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
