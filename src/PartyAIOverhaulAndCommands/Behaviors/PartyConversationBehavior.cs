/*
 * Queues newly created player-clan lord parties that have no order, then opens a map conversation
 * with one of them per in-game hour. PartyCreated appends to a shared list. HourlyTick acts only
 * while the map state is active: it checks the front entry again, opens the conversation and
 * removes the entry whether or not the conversation opened. When the player switches to another
 * hero, any order and template stored for that hero are dropped.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using PartyAIOverhaulCommands;
using PartyAIOverhaulCommands.src.Behaviours;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.Roster;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PartyConversationBehavior : CampaignBehaviorBase
    {
        public static PartyConversationBehavior Instance { get; private set; }
        /// <summary>
        /// First-in, first-out queue; SyncData does not write it, so it starts empty after each
        /// load.
        /// </summary>
        private List<MobileParty> ConversationList { get; set; } = new List<MobileParty>();

        public static PartyConversationBehavior Init()
        {
            Instance = new PartyConversationBehavior();
            return Instance;
        }

        public override void RegisterEvents()
        {
            CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, HourlyTick);
            CampaignEvents.MobilePartyCreated.AddNonSerializedListener(this, PartyCreated);
            CampaignEvents.OnPlayerCharacterChangedEvent.AddNonSerializedListener(this, OnPlayerCharacterChanged);
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        private void PartyCreated(MobileParty mobileParty)
        {
            if (mobileParty != null)
            {
                if (!mobileParty.IsCaravan && !mobileParty.IsVillager && mobileParty.LeaderHero != null && mobileParty.Army == null)
                {
                    // The main hero's own party is excluded. A party is not queued if its leader
                    // already has an order or if CheckCancelOrder returns true.
                    if (mobileParty.LeaderHero.Clan == Clan.PlayerClan && mobileParty.LeaderHero != Hero.MainHero)
                    {
                        var order = mobileParty.LeaderHero.getOrder();
                        if (order != null)
                        {
                            return;
                        }
                        if (!mobileParty.LeaderHero.CheckCancelOrder())
                        {
                            ConversationList.Add(mobileParty);
                        }
                    }
                }
            }
        }

        private void HourlyTick()
        {
            var state = Game.Current.GameStateManager.ActiveState;
            // Compares the exact type, so a conversation opens only while the active state is
            // exactly MapState, and at most one queued party is handled per hour.
            if (state != null && state.GetType() == typeof(MapState) && ConversationList.Count > 0)
            {
                MobileParty party = ConversationList[0];
                // The front entry is checked again because its leader may have received an order
                // or changed since it was queued; the null checks guard the conversation data
                // built below.
                if (party != null && party.LeaderHero != null && party.LeaderHero.CharacterObject != null && party.LeaderHero != Hero.MainHero && CharacterObject.PlayerCharacter != null && Campaign.Current.ConversationManager != null && party.LeaderHero.getOrder() == null)
                {
                    var playerData = new ConversationCharacterData(CharacterObject.PlayerCharacter, PartyBase.MainParty, false, false, false, false, false, false);
                    var leaderData = new ConversationCharacterData(party.LeaderHero.CharacterObject, party.Party, true, true, false, false, false, false);
                    Campaign.Current.ConversationManager.OpenMapConversation(playerData, leaderData);
                }
                // The entry is removed even when the checks fail, so a party that no longer
                // qualifies is not retried and does not block the rest of the queue.
                ConversationList.RemoveAt(0);
            }
        }

        /// <summary>
        /// When the player takes over another hero, that hero's order and its cancel marker are
        /// removed, and any template stored for it is removed from PartyAICommandsBehavior's
        /// template_map.
        /// </summary>
        private void OnPlayerCharacterChanged(Hero oldPlayer, Hero newPlayer, MobileParty newMainParty, bool isMainPartyChanged)
        {
            if (HeroExtension.getOrder(newPlayer) != null)
            {
                HeroExtension.cancelOrder(newPlayer);
                ReturnOrderHeroExtension.RemoveCancelOrder(newPlayer);
            }
            if (HeroExtension.getTemplate(newPlayer) != null)
            {
                PartyAICommandsBehavior.Instance.template_map.Remove(newPlayer);
            }
        }
    }
}
