/*
 * Postfix on the lord conversation condition for an ally who thanks the player after a battle.
 * When the game's own check fails, it makes the condition true for a companion of the player clan
 * whom the player has met and who is not at war with the player's faction. The player's side must
 * have won the current map event, with at least one other party on that side. It also sets the
 * greeting text. The finalizer shows any exception in a message box.
 */
using HarmonyLib;
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using System.Windows.Forms;
using PartyAIOverhaulCommands;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using SandBox.CampaignBehaviors;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using Helpers;
using TaleWorlds.Localization;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    [HarmonyPatch(typeof(LordConversationsCampaignBehavior), "conversation_ally_thanks_after_helping_in_battle_on_condition")]
    public class Test_conversation_ally_thanks_after_helping_in_battle_on_conditionPatch
    {
        static void Postfix(ref bool __result)
        {
            // Only a false result is reconsidered; a true result from the game's check is left
            // unchanged.
            if (__result == false)
            {
                if (MapEvent.PlayerMapEvent != null &&
                    Hero.OneToOneConversationHero != null &&
                    FactionManager.IsAtWarAgainstFaction(Hero.MainHero.MapFaction, Hero.OneToOneConversationHero.MapFaction) == false &&
                    MapEvent.PlayerMapEvent.WinningSide == PartyBase.MainParty.Side &&
                    Hero.OneToOneConversationHero.HasMet && Hero.OneToOneConversationHero.CompanionOf == Clan.PlayerClan)
                {
                    // Counts parties on the player's side other than the main party, so the thanks
                    // applies only when someone else fought alongside the player.
                    if (MapEvent.PlayerMapEvent.InvolvedParties.Count((PartyBase t) => t.Side == PartyBase.MainParty.Side && t != PartyBase.MainParty) > 0)
                    {
                        // A random index from 0 to 3 picks the variation of the text
                        // "ally_thanks_after_helping_in_battle_has_met", which is stored in
                        // GREETING_SENTENCE for the conversation line.
                        MBTextManager.SetTextVariable("GREETING_SENTENCE", GameTexts.FindText("ally_thanks_after_helping_in_battle_has_met", MBRandom.RandomInt(4).ToString()));
                        __result = true;
                        return;
                    }
                }
                __result = false;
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
