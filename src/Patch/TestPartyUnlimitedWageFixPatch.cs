/*
 * Harmony postfix that runs after RecruitVolunteersFromNotable. It acts when the config option is
 * on and the party has no limited wage but its payment limit is at or below its total wage. In
 * that case it gives each notable in the settlement one more chance to yield a volunteer. For each
 * notable it walks up to six volunteer slots from a random start, makes a roll, and recruits the
 * first affordable volunteer through the game's private GetRecruitVolunteerFromIndividual, called
 * by reflection. The finalizer shows any exception in a message box.
 */
using HarmonyLib;
using System;
using TaleWorlds.CampaignSystem;
using System.Windows.Forms;
using PartyAIOverhaulCommands;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem.Party;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    [HarmonyPatch(typeof(RecruitmentCampaignBehavior), "RecruitVolunteersFromNotable")]
    public class TestPartyUnlimitedWageFixPatch
    {
        static void Postfix(RecruitmentCampaignBehavior __instance, MobileParty mobileParty, Settlement settlement)
        {
            if (Config.Value.PartyUnlimitedWageFix && !mobileParty.HasLimitedWage() && mobileParty.PaymentLimit <= mobileParty.TotalWage)
            {
                foreach (Hero notable in settlement.Notables)
                {
                    int startIndex = MBRandom.RandomInt(6);
                    // The owner is used as recruiter for garrisons and the leader hero otherwise;
                    // -101 is passed as given.
                    int maxIndex = Campaign.Current.Models.VolunteerModel.MaximumIndexHeroCanRecruitFromHero(mobileParty.IsGarrison ? mobileParty.Party.Owner : mobileParty.LeaderHero, notable, -101);
                    // Index wraps with % 6, so a start of 4 visits 4, 5, 0, 1, 2, 3. The walk ends
                    // at the first index at or above maxIndex, so with maxIndex 3 and start 4 no
                    // slot is tried.
                    for (int j = startIndex; j < startIndex + 6; j++)
                    {
                        int index = j % 6;
                        if (index >= maxIndex)
                        {
                            break;
                        }

                        // Extra draws grow with the square root of gold/10000, so 40000 gold gives
                        // 2 extra draws and the best of three is kept. A party without a leader
                        // gets none.
                        int extraRolls = ((mobileParty.LeaderHero != null) ? ((int)MathF.Sqrt(mobileParty.LeaderHero.Gold / 10000f)) : 0);
                        float recruitRoll = MBRandom.RandomFloat;
                        for (int i = 0; i < extraRolls; i++)
                        {
                            float randomFloat = MBRandom.RandomFloat;
                            if (randomFloat > recruitRoll)
                            {
                                recruitRoll = randomFloat;
                            }
                        }

                        if (mobileParty.Army != null)
                        {
                            // Raising a roll below 1 to a power below 1 increases it: 0.25^0.5 =
                            // 0.5 for the army leader, and 0.25^0.67 is about 0.40 for other army
                            // members.
                            float exponent = ((mobileParty.Army.LeaderParty == mobileParty) ? 0.5f : 0.67f);
                            recruitRoll = MathF.Pow(recruitRoll, exponent);
                        }


                        // Fullness is members divided by the size limit. The roll must exceed
                        // fullness minus 0.1, so a party at 90 of 100 needs a roll above 0.8.
                        float partyFullness = (float)mobileParty.Party.NumberOfAllMembers / mobileParty.LimitedPartySize;
                        if (recruitRoll > partyFullness - 0.1f)
                        {

                            CharacterObject volunteer = notable.VolunteerTypes[index];
                            // The comparison is false when there is no leader hero, so leaderless
                            // parties never recruit here. Break limits each notable to one recruit
                            // per call.
                            if (volunteer != null && mobileParty.LeaderHero?.Gold > Campaign.Current.Models.PartyWageModel.GetTroopRecruitmentCost(volunteer, mobileParty.LeaderHero, false))
                            {
                                AccessTools.Method(typeof(RecruitmentCampaignBehavior), "GetRecruitVolunteerFromIndividual", null, null).Invoke(__instance, new object[4] { mobileParty, volunteer, notable, index });
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Any exception from the patched method or the postfix is flattened and shown in a message
        /// box.
        /// </summary>
        static void Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                MessageBox.Show(Utils.FlattenException(__exception));
            }
        }
    }
}
