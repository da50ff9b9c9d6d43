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
                    int num = MBRandom.RandomInt(6);
                    int num2 = Campaign.Current.Models.VolunteerModel.MaximumIndexHeroCanRecruitFromHero(mobileParty.IsGarrison ? mobileParty.Party.Owner : mobileParty.LeaderHero, notable, -101);
                    for (int j = num; j < num + 6; j++)
                    {
                        int num3 = j % 6;
                        if (num3 >= num2)
                        {
                            break;
                        }

                        int num4 = ((mobileParty.LeaderHero != null) ? ((int)MathF.Sqrt(mobileParty.LeaderHero.Gold / 10000f)) : 0);
                        float num5 = MBRandom.RandomFloat;
                        for (int i = 0; i < num4; i++)
                        {
                            float randomFloat = MBRandom.RandomFloat;
                            if (randomFloat > num5)
                            {
                                num5 = randomFloat;
                            }
                        }

                        if (mobileParty.Army != null)
                        {
                            float num6 = ((mobileParty.Army.LeaderParty == mobileParty) ? 0.5f : 0.67f);
                            num5 = MathF.Pow(num5, num6);
                        }


                        float num7 = (float)mobileParty.Party.NumberOfAllMembers / (float)mobileParty.LimitedPartySize;
                        if (num5 > num7 - 0.1f)
                        {

                            CharacterObject characterObject3 = notable.VolunteerTypes[num3];
                            if (characterObject3 != null && mobileParty.LeaderHero?.Gold > Campaign.Current.Models.PartyWageModel.GetTroopRecruitmentCost(characterObject3, mobileParty.LeaderHero, false))
                            {
                                AccessTools.Method(typeof(RecruitmentCampaignBehavior), "GetRecruitVolunteerFromIndividual", null, null).Invoke(__instance, new object[4] { mobileParty, characterObject3, notable, num3 });
                                break;
                            }
                        }
                    }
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
