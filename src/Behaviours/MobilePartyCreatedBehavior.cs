/*
 * Reacts to two campaign events. When a party is created, it trims its grain so the carried weight
 * fits its inventory capacity, then posts a red on-screen message if the party is still too heavy.
 * On each AI hourly tick, it checks small player-clan lord parties that are not in an army and not
 * escorting. If a hostile party at least as strong is within sight, it adds a 100-point score to
 * move to the nearest friendly town or village that can still supply volunteers, or to operate
 * there if the party is already inside. The settlement helpers share one query: settlements within
 * 300 units whose faction is not at war with the party, ordered by map distance.
 */
using System.Linq;
using HarmonyLib;
using PartyAIOverhaulCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CampaignBehaviors.AiBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class MobilePartyCreatedBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Holds the object made by the most recent Init call and stays null until Init runs.
        /// </summary>
        public static MobilePartyCreatedBehavior Instance { get; private set; }
        public static MobilePartyCreatedBehavior Init()
        {
            Instance = new MobilePartyCreatedBehavior();
            return Instance;
        }


        public override void RegisterEvents()
        {
            // Both listeners are non-serialized, so they are added again each time RegisterEvents
            // runs; SyncData stores nothing.
            CampaignEvents.MobilePartyCreated.AddNonSerializedListener(this, OnMobilePartyCreated);
            CampaignEvents.AiHourlyTickEvent.AddNonSerializedListener(this, AiHourlyTick);
        }

        public override void SyncData(IDataStore dataStore)
        {

        }

        void OnMobilePartyCreated(MobileParty mobileParty)
        {
            if (mobileParty != null)
            {
                // Parties already within capacity skip the roster scan entirely.
                if (mobileParty.TotalWeightCarried > mobileParty.InventoryCapacity)
                {
                    if (mobileParty.ItemRoster != null)
                    {
                        // Reads the roster's private backing array by reflection so each element
                        // can be passed by ref; the loop is bounded by ItemRoster.Count, not by
                        // the array length.
                        var data = Traverse.Create(mobileParty.ItemRoster).Field("_data").GetValue<ItemRosterElement[]>();

                        for (int i = 0; i < mobileParty.ItemRoster.Count; i++)
                        {
                            SetItemAmount(mobileParty, ref data[i], DefaultItems.Grain);
                        }
                    }
                }

                // The weight is read again after trimming, because only grain is reduced and other
                // items can still push the party over capacity.
                if (mobileParty.TotalWeightCarried > mobileParty.InventoryCapacity)
                {

                    InformationManager.DisplayMessage(new InformationMessage(mobileParty.Name + " : heavy!", Colors.Red));
                }
            }
        }

        /// <summary>
        /// Only a slot holding exactly the given item is touched. It keeps floor(max(0, (capacity -
        /// carried + amount*weight) / weight)) units, which is the number that fits once this stack
        /// is set aside, and removes the rest through AddToCounts. Example: capacity 100, carried
        /// 130, 50 grain of weight 1 gives (100-130+50)/1 = 20 kept, so 30 are removed and the
        /// weight drops to 100.
        /// </summary>
        void SetItemAmount(MobileParty mobileParty, ref ItemRosterElement element, ItemObject item)
        {
            if (element.EquipmentElement.Item != null)
            {
                if (element.EquipmentElement.Item == item)
                {
                    var count = (int)MathF.Max(0f, (mobileParty.InventoryCapacity - mobileParty.TotalWeightCarried + element.Amount * item.Weight) / item.Weight);
                    count = element.Amount - count;
                    if (count > 0)
                    {
                        mobileParty.ItemRoster.AddToCounts(element.EquipmentElement, -count);
                    }
                }
            }
        }

        /// <summary>
        /// Acts only for a party with at most 10 healthy men and no wounded, or for a lone wounded
        /// leader. It returns right after adding the first score, so at most one behaviour score is
        /// added per tick.
        /// </summary>
        void AiHourlyTick(MobileParty mobileParty, PartyThinkParams p)
        {

            if (mobileParty != null && !mobileParty.IsCaravan && !mobileParty.IsVillager && mobileParty.LeaderHero != null && mobileParty.Army == null)
            {
                if (mobileParty.LeaderHero.Clan == Clan.PlayerClan)
                {
                    if (mobileParty.DefaultBehavior != AiBehavior.EscortParty)
                    {
                        if ((mobileParty.MemberRoster.TotalHealthyCount <= 10 && mobileParty.MemberRoster.TotalWounded <= 0) || (mobileParty.MemberRoster.TotalManCount == 1 && mobileParty.MemberRoster.TotalWounded == 1))
                        {
                            // The filter accepts every party in seeing range. A party with the
                            // same name, including this party itself, is skipped.
                            var list = v110Helper.FindMobilePartyAroundPosition(mobileParty.Position2D, (x) => true, mobileParty.SeeingRange);
                            foreach (var enemy in list)
                            {
                                if (enemy.Name != mobileParty.Name)
                                {

                                    // An enemy counts as a threat only if its faction is at war
                                    // with this party's faction and it has at least as many
                                    // healthy troops.
                                    if (FactionManager.IsAtWarAgainstFaction(mobileParty.MapFaction, enemy.MapFaction) && enemy.MemberRoster.TotalHealthyCount >= mobileParty.MemberRoster.TotalHealthyCount)
                                    {
                                        var targetTown = FindNearestRecruitAbleTownAndVillage(mobileParty);
                                        if (targetTown != null)
                                        {
                                            // Outside the target, the party is scored to travel
                                            // there; once inside, it is scored to perform an
                                            // operation at that settlement instead.
                                            if (mobileParty.CurrentSettlement != targetTown)
                                            {
                                                var goTuple = new AIBehaviorTuple(targetTown, AiBehavior.GoToSettlement, false);
                                                PartyThinkParamsExtension.AddSetBehaviorScore(p, in goTuple, 100f);
                                                return;
                                            }
                                            else
                                            {
                                                var enterTuple = new AIBehaviorTuple(targetTown, AiBehavior.DoOperation, false);
                                                PartyThinkParamsExtension.AddSetBehaviorScore(p, in enterTuple, 100f);
                                                return;
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the closest non-hostile town or village within 300 units, or null when none is
        /// found.
        /// </summary>
        Settlement FindNearestTownAndVillage(MobileParty mobileParty)
        {
            var settlements = v110Helper.FindSettlementsAroundPosition(mobileParty.Position2D, (x) => !FactionManager.IsAtWarAgainstFaction(mobileParty.MapFaction, x.MapFaction), 300f);
            return settlements
                .Where(x => x.IsTown || x.IsVillage)
                .OrderBy(x => Campaign.Current.Models.MapDistanceModel.GetDistance(mobileParty, x)).FirstOrDefault();
        }

        /// <summary>
        /// Same query as FindNearestTownAndVillage, limited to towns.
        /// </summary>
        Settlement FindNearestTown(MobileParty mobileParty)
        {
            var settlements = v110Helper.FindSettlementsAroundPosition(mobileParty.Position2D, (x) => !FactionManager.IsAtWarAgainstFaction(mobileParty.MapFaction, x.MapFaction), 300f);
            return settlements
                .Where(x => x.IsTown)
                .OrderBy(x => Campaign.Current.Models.MapDistanceModel.GetDistance(mobileParty, x)).FirstOrDefault();
        }

        /// <summary>
        /// Skips raided settlements and walks the rest nearest first. It returns the first one
        /// where the leader's approximate count of recruitable volunteers is above zero, or null,
        /// in which case AiHourlyTick adds no score.
        /// </summary>
        Settlement FindNearestRecruitAbleTownAndVillage(MobileParty mobileParty)
        {
            var result = v110Helper.FindSettlementsAroundPosition(mobileParty.Position2D, (x) => !FactionManager.IsAtWarAgainstFaction(mobileParty.MapFaction, x.MapFaction), 300f)
                .Where(x => (x.IsTown || x.IsVillage) && !x.IsRaided)
                .OrderBy(x => Campaign.Current.Models.MapDistanceModel.GetDistance(mobileParty, x));
            foreach (var x in result)
            {
                var count = AiVisitSettlementBehavior.ApproximateNumberOfVolunteersCanBeRecruitedFromSettlement(mobileParty.LeaderHero, x);
                if (count > 0)
                {
                    return x;
                }
            }
            return null;
        }
    }
}
