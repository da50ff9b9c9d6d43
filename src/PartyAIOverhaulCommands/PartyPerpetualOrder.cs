/*
 * Keeps settings that follow a hero rather than a party, stored in PartyAICommandsBehavior's
 * perpetual_order_map. The extension methods look an entry up, set the wage limit (creating the
 * entry on first use), read the wage limit and list the heroes that have entries.
 */
using System.Collections.Generic;
using System.Linq;
using PartyAIOverhaulCommands.src.Behaviours;
using TaleWorlds.CampaignSystem;

namespace PartyAIOverhaulCommands
{
    // What a hero keeps from one party to the next (e.g. the party's wage limit).
    public class PartyPerpetualOrder
    {
        public enum EnumPrisonerOrder
        {
            Default,
            TakeAll,
            ReleaseHeroes,
            ReleaseAll
        }

        public Hero OwnerHero { get; set; }
        public bool RecruitFromPrisoners { get; set; }
        public EnumPrisonerOrder PrisonerOrder { get; set; }
        public bool RecruitTroops { get; set; }
        public int PartyWageLimit { get; set; }

        public PartyPerpetualOrder()
        {
        }
    }

    public static class PartyPerpetualOrderExtension
    {
        public static PartyPerpetualOrder getPerpetualOrder(this Hero hero)
        {
            PartyAICommandsBehavior.Instance.perpetual_order_map.TryGetValue(hero, out PartyPerpetualOrder order);
            return order;
        }

        public static void SetPartyWageLimit(this Hero hero, int limit)
        {
            PartyPerpetualOrder order = hero.getPerpetualOrder();
            // The first wage limit set for a hero creates the entry, records its owner and stores
            // it in the map. Later calls only change the limit.
            if (order == null)
            {
                order = new PartyPerpetualOrder { OwnerHero = hero };
                PartyAICommandsBehavior.Instance.perpetual_order_map[hero] = order;
            }
            order.PartyWageLimit = limit;
        }

        public static int GetPartyWageLimit(this Hero hero)
        {
            PartyPerpetualOrder order = hero.getPerpetualOrder();
            if (order == null)
            {
                // A hero with no entry falls back to the wage model's MaxWage. Once an entry
                // exists, its stored limit is returned: after SetPartyWageLimit(hero, 300), the
                // result is 300, not MaxWage.
                return Campaign.Current.Models.PartyWageModel.MaxWage;
            }
            return order.PartyWageLimit;
        }

        public static IEnumerable<Hero> GetAllHeroPerpetualOrders()
        {
            // ToList copies the keys, so callers can add or remove map entries while going through
            // the result.
            return PartyAICommandsBehavior.Instance.perpetual_order_map.Keys.ToList();
        }
    }
}
