/*
 * Sends player-clan parties that are outside an army toward visible hideouts they can beat, and
 * starts the fight once they are inside. On each AI hourly tick the handler skips caravans,
 * villagers, leaderless parties, army members and other clans. It also skips parties whose order
 * turns off hostile settlements or sets escorting. Outside a hideout, it picks the nearest visible
 * hideout within seeing range, ignores tracked ones, and scores going there at 99 when at war and
 * the hideout holds some strength, but less than the party's own. Inside an enemy hideout with no
 * battle running, it starts or joins a battle and scores assaulting it at 101.
 */
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using PartyAIOverhaulCommands;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Party;
using static TaleWorlds.CampaignSystem.Party.AiBehavior;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.Actions;
using static TaleWorlds.CampaignSystem.Army;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class AssultHideoutBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set by Init. Each Init call creates a new instance and replaces the previous one.
        /// </summary>
        public static AssultHideoutBehavior Instance { get; private set; }

        public static AssultHideoutBehavior Init()
        {
            Instance = new AssultHideoutBehavior();
            return Instance;
        }
        public override void RegisterEvents()
        {
            // A non-serialized listener is not saved with the game, so it has to be registered
            // again each session.
            CampaignEvents.AiHourlyTickEvent.AddNonSerializedListener(this, AiHourlyTick);
        }

        public override void SyncData(IDataStore dataStore)
        {
            // Nothing is saved or loaded; the behavior keeps no state between ticks.
            if (!dataStore.IsLoading) { }
        }
        private void AiHourlyTick(MobileParty mobileParty, PartyThinkParams p)
        {
            if (mobileParty is null) return;
            if (mobileParty.IsCaravan) return;
            if (mobileParty.IsVillager) return;
            if (mobileParty.LeaderHero is null) return;
            if (mobileParty.Army != null) return;   //リーダーの受け取る指令に統合する
            if (mobileParty.LeaderHero.Clan != Clan.PlayerClan) return;

            // A null order means no restriction. A hostile-settlement multiplier of 0 or less, or
            // an escort behavior, ends the tick.
            PartyOrder partyOrder = mobileParty.LeaderHero.getOrder();
            if (partyOrder != null && (partyOrder.HostileSettlementsScoreMultiplier <= 0 ||(partyOrder.Behavior== AiBehavior.EscortParty)))
            {
                return;
            }
            // CurrentSettlement is null:Move
            if (mobileParty.CurrentSettlement is null || (mobileParty.CurrentSettlement != null && !mobileParty.CurrentSettlement.IsHideout))
            {
                Settlement settlement = FindeNearestHideout(mobileParty);
                if (settlement is null) return;
                // Hideouts tracked on the map or by a quest are left alone.
                if (Campaign.Current.VisualTrackerManager.CheckTracked(settlement)||Campaign.Current.QuestManager.TrackedObjects.Keys.Contains(settlement))
                {
                    //マークされたアジトは無視する
                    return;
                }
                // Example: a hideout strength of 40 against a party of 120 adds the score. An
                // empty hideout (0) or one at 150 does not. Only parties of the hideout's own
                // faction count toward its strength.
                if (FactionManager.IsAtWarAgainstFaction(mobileParty.MapFaction, settlement.MapFaction)
                    && GetHideoutTotalStrength(settlement) > 0 && GetHideoutTotalStrength(settlement) < mobileParty.Party.TotalStrength)
                {
                    AIBehaviorTuple aIBehaviorTuple = new AIBehaviorTuple(settlement, GoToSettlement, false);
                    // 99 sits just below the 100 that FoodManagementBehavior adds for a food run.
                    p.AddSetBehaviorScore(aIBehaviorTuple, 99f);
                }
                return;
            }
            // mobileParty.CurrentSettlement is not null:AssultHideout
            else if (mobileParty.MapEvent == null && FactionManager.IsAtWarAgainstFaction(mobileParty.MapFaction, mobileParty.CurrentSettlement.MapFaction))
            {
                // Any party in the hideout outside the player clan counts as an enemy, and the
                // first one found is the one fought.
                List<MobileParty> mobilePartyList = mobileParty.CurrentSettlement.Parties.Where(x => x.ActualClan != Clan.PlayerClan).ToList();
                if (mobilePartyList != null && mobilePartyList.Count > 0)
                {
                    MobileParty enemyParty = mobilePartyList.FirstOrDefault();
                    if (enemyParty != null)
                    {
                        HideoutStartBattle helper = new HideoutStartBattle();
                        // The battle is started or joined before the assault score is added.
                        helper.MapEventStartBattle(mobileParty, enemyParty);
                        AIBehaviorTuple aIBehaviorTuple = new AIBehaviorTuple(mobileParty.CurrentSettlement, AssaultSettlement, false);
                        p.AddSetBehaviorScore(aIBehaviorTuple, 101f);
                        // The message repeats on every tick that reaches this point.
                        InformationManager.DisplayMessage(new InformationMessage(((mobileParty.Name)?.ToString()) + @" : Attack on the hideout is underway", Colors.Green));
                    }
                }
            }
        }
        private Settlement FindeNearestHideout(MobileParty mobileParty)
        {
            // Candidates are visible hideouts within the party's seeing range, ordered by map
            // distance. The ordering runs lazily, only when First is called, and null is returned
            // when there are none.
            IEnumerable<Settlement> hideouts = v110Helper.FindSettlementsAroundPosition(mobileParty.Position2D, x => x.IsHideout && x.IsVisible, mobileParty.SeeingRange);

            IOrderedEnumerable<Settlement> hideoutsByDistance = hideouts.OrderBy(x => Campaign.Current.Models.MapDistanceModel.GetDistance(mobileParty, x));
            if (hideouts.Count() <= 0)
                return null;
            return hideoutsByDistance.First();
        }
        private float GetHideoutTotalStrength(Settlement hideout)
        {
            float totalStrength = 0;
            // Returns 0 for null or non-hideout settlements. Otherwise it sums TotalStrength over
            // parties sharing the hideout's faction, so visitors from other factions are excluded.
            if (hideout is null || hideout.IsHideout is false)
                return 0;
            foreach (var party in hideout.Parties)
            {
                if (party.MapFaction != hideout.MapFaction)
                    continue;
                totalStrength += party.Party.TotalStrength;
            }
            return totalStrength;
        }
        private class HideoutStartBattle
        {
            private MapEvent CheckMapEvent(MobileParty mobileParty)
            {
                // Looks for a battle between the party's faction and the hideout's faction that
                // takes place at this hideout, or returns null.
                List<MapEvent> mapEvents = Campaign.Current.MapEventManager.GetMapEventsBetweenFactions(mobileParty.MapFaction, mobileParty.CurrentSettlement.MapFaction);
                if (mapEvents != null && mapEvents.Count > 0)
                {
                    foreach (MapEvent mapEvent in mapEvents)
                    {
                        if (mapEvent.MapEventSettlement == mobileParty.CurrentSettlement)
                        {
                            return mapEvent;
                        }
                    }
                }
                return null;
            }
            private MapEventSide CheckBattleSide(MapEvent mapEvent, MobileParty mobileParty)
            {
                // Returns the side holding a party of the same map faction. The attacker side is
                // checked before the defender side, and null is returned when neither matches.
                MapEventSide IfBattleSide(MapEventSide battleSide)
                {
                    if (battleSide != null && battleSide.Parties != null && battleSide.Parties.Count > 0)
                    {
                        foreach (MapEventParty eventParty in battleSide.Parties)
                        {
                            if (eventParty.Party.MapFaction == mobileParty.MapFaction)
                            {
                                return battleSide;
                            }
                        }
                    }
                    return null;
                }
                MapEventSide battleSide = null;
                if (mapEvent != null)
                {
                    battleSide = IfBattleSide(mapEvent.AttackerSide);
                    if (battleSide == null)
                    {
                        battleSide = IfBattleSide(mapEvent.DefenderSide);
                    }
                }
                return battleSide;
            }
            //-------------------------------------------------------------
            //   〇 アジトでの戦闘を開始する
            //      1.既存のMapEventがあれば、自陣営が参加している側に加わる
            //      2.MapEventがなければ戦闘を開始する
            public void MapEventStartBattle(MobileParty mobileParty, MobileParty enemyParty)
            {
                // If a battle exists but neither side holds the party's faction, nothing happens:
                // the party neither joins nor starts a battle.
                MapEvent mapEvent = CheckMapEvent(mobileParty);
                if (mapEvent != null)
                {
                    MapEventSide battleSide = CheckBattleSide(mapEvent, mobileParty);
                    if (battleSide != null)
                    {
                        // Assigning the side puts the party into the existing battle on its
                        // faction's side.
                        mobileParty.MapEventSide = battleSide;
                        return;
                    }
                }
                else
                {
                    // Starts a new battle with the party as attacker and the chosen enemy party as
                    // defender.
                    StartBattleAction.Apply(mobileParty.Party, enemyParty.Party);
                }
            }
        }
    }
}
