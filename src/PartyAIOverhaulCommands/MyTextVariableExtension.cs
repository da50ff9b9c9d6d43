using PartyAIOverhaulCommands;
using TaleWorlds.Localization;

namespace PartyAiOverhaulCommands
{
    public static class MyTextVariableExtension
    {
        // The text variables that describe an order, for the dialog lines that mention it.
        public static void PAO_RefreshAllVariable(PartyOrder order)
        {
            MBTextManager.SetTextVariable("PAO_ORDER_OWNER", order.OwnerHero?.Name ?? TextObject.Empty);
            MBTextManager.SetTextVariable("PAO_ORDER_ACTION", order.Action ?? "");
            MBTextManager.SetTextVariable("PAO_ORDER_TARGET_SETTLEMENT", order.TargetSettlement?.Name ?? TextObject.Empty);
            MBTextManager.SetTextVariable("PAO_ORDER_TARGET_PARTY", order.TargetParty?.Name ?? TextObject.Empty);
        }
    }
}
