using PartyAiOverhaulAndCommands.Behaviors;
using PartyAIOverhaulCommands.src.Behaviours;
using TaleWorlds.CampaignSystem;

namespace PartyAIOverhaulCommands
{
    public static class HeroExtension
    {
        public static PartyOrder getOrder(this Hero hero)
        {
            PartyAICommandsBehavior.Instance.order_map.TryGetValue(hero, out PartyOrder order);
            return order;
        }

        // The order is kept (ReturnOrderHeroExtension) so that it can come back; callers that must
        // not see it again call RemoveCancelOrder after this.
        public static void cancelOrder(this Hero hero)
        {
            ReturnOrderHeroExtension.OrderSaveTemp(hero);
            PartyAICommandsBehavior.Instance.order_map.Remove(hero);
        }

        public static PartyOrder getTemplate(this Hero hero)
        {
            PartyAICommandsBehavior.Instance.template_map.TryGetValue(hero, out PartyOrder template);
            return template;
        }
    }
}
