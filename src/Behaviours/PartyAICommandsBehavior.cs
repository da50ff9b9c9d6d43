/*
 * Keeps three maps keyed by hero, which are saved and loaded with the campaign: current orders,
 * order templates and perpetual orders. The extension methods reach them through the static
 * Instance, which points to the most recently constructed behaviour. The behaviour registers no
 * events. Besides storing the maps, it can tell whether a clan hero is on the way to take over a
 * given party.
 */
using System.Collections.Generic;
using PartyAIOverhaulCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;

namespace PartyAIOverhaulCommands.src.Behaviours
{
    // Holds the heroes' orders, order templates and perpetual orders, saved with the campaign.
    public class PartyAICommandsBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Assigned only by the constructor, so it stays null until a behaviour is created, and
        /// each new construction replaces it. RegisterOrder and the hero extensions need it to be
        /// set.
        /// </summary>
        public static PartyAICommandsBehavior Instance { get; private set; }

        public Dictionary<Hero, PartyOrder> order_map = new Dictionary<Hero, PartyOrder>();
        public Dictionary<Hero, PartyOrder> template_map = new Dictionary<Hero, PartyOrder>();
        public Dictionary<Hero, PartyPerpetualOrder> perpetual_order_map = new Dictionary<Hero, PartyPerpetualOrder>();

        public PartyAICommandsBehavior()
        {
            Instance = this;
        }

        public static void RegisterOrder(Hero hero, PartyOrder order)
        {
            // The indexer replaces any earlier order for the same hero instead of throwing on a
            // duplicate key.
            Instance.order_map[hero] = order;
        }

        // True while a hero of the party's clan is teleporting to lead this party.
        public bool FindTeleportParty(MobileParty party)
        {
            TeleportationCampaignBehavior teleportation = Campaign.Current.GetCampaignBehavior<TeleportationCampaignBehavior>();
            // A party with no clan, or a clan with no hero list, gives false without consulting
            // the teleportation behaviour.
            if (party.ActualClan?.Heroes != null)
            {
                foreach (Hero hero in party.ActualClan.Heroes)
                {
                    // A hero counts only if he is travelling to lead a party and that party is
                    // this one. Being on the way as a governor, or to a different party, does not
                    // match, and isGovernor is ignored.
                    if (teleportation.GetTargetOfTeleportingHero(hero, out bool isGovernor, out bool isPartyLeader, out IMapPoint target) && isPartyLeader && target == party)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
            dataStore.SyncData("order_map", ref order_map);
            dataStore.SyncData("template_map", ref template_map);
            dataStore.SyncData("perpetual_order_map", ref perpetual_order_map);
            // After a load, any map that came back null is replaced by an empty one, so later
            // lookups and writes always have a dictionary to work on.
            if (dataStore.IsLoading)
            {
                if (order_map == null)
                {
                    order_map = new Dictionary<Hero, PartyOrder>();
                }
                if (template_map == null)
                {
                    template_map = new Dictionary<Hero, PartyOrder>();
                }
                if (perpetual_order_map == null)
                {
                    perpetual_order_map = new Dictionary<Hero, PartyPerpetualOrder>();
                }
            }
        }
    }
}
