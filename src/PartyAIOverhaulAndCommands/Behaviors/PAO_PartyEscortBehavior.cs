/*
 * After each battle that had parties on both sides, this checks whether any party in it is led by
 * a hero with an escort order. If so, every hero in PartyAICommandsBehavior's order map whose
 * escort order targets the main party is sent to escort the main party again, and that order's
 * temporary target is cleared. The order map lives in PartyAICommandsBehavior, and this class
 * keeps no state of its own.
 */
using HarmonyLib;
using Helpers;
using PartyAIOverhaulCommands.src.Behaviours;
using PartyAIOverhaulCommands;
using SandBox.GauntletUI.Map;
using SandBox.View.Map;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_PartyEscortBehavior : CampaignBehaviorBase
    {
        public static new PAO_PartyEscortBehavior Instance { get; private set; }

        public static PAO_PartyEscortBehavior Init()
        {
            Instance = new PAO_PartyEscortBehavior();
            return Instance;
        }

        public override void RegisterEvents()
        {
            CampaignEvents.MapEventEnded.AddNonSerializedListener(this, MapEventEnded);
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        

        

        private void MapEventEnded(MapEvent mapEvent)
        {
            if (mapEvent != null)
            {
                List<MobileParty> partyList = new List<MobileParty>();
                // Events with an empty side are skipped entirely.
                if (mapEvent.AttackerSide.Parties.Count > 0 && mapEvent.DefenderSide.Parties.Count > 0)
                {
                    foreach (var party in mapEvent.AttackerSide.Parties)
                    {
                        // MobileParty can be null for a party that is not a mobile party; such
                        // entries are added here and filtered out in the loop below.
                        partyList.Add(party.Party.MobileParty);
                    }
                    foreach (var party in mapEvent.DefenderSide.Parties)
                    {
                        partyList.Add(party.Party.MobileParty);
                    }
                    foreach (var party in partyList)
                    {
                        // This party only triggers the work: the inner loop covers the whole order
                        // map, not just this party's hero. With several escorting parties in one
                        // battle it runs once per such party, to the same effect.
                        if (party != null && party.LeaderHero != null && party.LeaderHero.getOrder() != null && party.LeaderHero.getOrder().Behavior == AiBehavior.EscortParty)
                        {
                            foreach (KeyValuePair<Hero, PartyOrder> pair in PartyAICommandsBehavior.Instance.order_map)
                            {
                                Hero hero = pair.Key;
                                PartyOrder order = pair.Value;

                                // Only escort orders aimed at the main party are restored, and the
                                // hero must currently be in a party to be given a move.
                                if (hero != null && order != null && hero.PartyBelongedTo != null && order.Behavior == AiBehavior.EscortParty && order.TargetParty == MobileParty.MainParty)
                                {
                                    // The escort move is issued again and TempTargetParty is
                                    // cleared, so the main party is the hero's target once more.
                                    hero.PartyBelongedTo.Ai.SetMoveEscortParty(order.TargetParty);
                                    order.TempTargetParty = null;
                                }
                            }
                        }
                    }
                }
            }
        }

        

        
    }
}
