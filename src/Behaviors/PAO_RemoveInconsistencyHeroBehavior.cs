/*
 * Every AI hourly tick, this checks each party of the player clan, other than the main party and
 * any party already disbanding, for hero members whose clan's faction is at war with the player
 * clan's faction. An enemy hero found this way is taken out of the roster, set to the Fugitive
 * state, and reported through the fugitive campaign event. If that hero was also the party leader,
 * the party loses its leader and starts disbanding as well. Each removal shows a red on-screen
 * message naming the party and the hero. Nothing is saved; the behavior keeps no state beyond its
 * Instance.
 */
using PartyAIOverhaulCommands;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using static TaleWorlds.CampaignSystem.Hero;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_RemoveInconsistencyHeroBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set only by Init; 'new' hides the base class member of the same name.
        /// </summary>
        public static new PAO_RemoveInconsistencyHeroBehavior Instance { get; private set; }

        public static PAO_RemoveInconsistencyHeroBehavior Init()
        {
            Instance = new PAO_RemoveInconsistencyHeroBehavior();
            return Instance;
        }

        public override void RegisterEvents()
        {
            // The listener is non-serialized, so it is not kept in the save and must be registered
            // again through RegisterEvents each session.
            CampaignEvents.AiHourlyTickEvent.AddNonSerializedListener(this, AiHourlyTick);
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        private void AiHourlyTick(MobileParty mobileParty, PartyThinkParams partyThinkParams)
        {
            // The main party is excluded so the player's own party is never touched, and
            // disbanding parties are skipped so a party already being dissolved is not handled
            // again.
            if (mobileParty != null && mobileParty.ActualClan == Clan.PlayerClan && !mobileParty.IsDisbanding && mobileParty.MemberRoster != null && mobileParty != MobileParty.MainParty)
            {
                foreach (TroopRosterElement element in mobileParty.MemberRoster.GetTroopRoster())
                {
                    // The player character is excluded, and the hero must have a clan so its map
                    // faction can be checked for war against the player clan's faction.
                    if (element.Character != null && element.Character.IsHero && !element.Character.IsPlayerCharacter && element.Character.HeroObject != null && element.Character.HeroObject.Clan != null && FactionManager.IsAtWarAgainstFaction(Clan.PlayerClan.MapFaction, element.Character.HeroObject.Clan.MapFaction))
                    {
                        // For a leader, the hero is removed from the roster before
                        // RemovePartyLeader, and disbanding starts only once the party has no
                        // leader.
                        if (element.Character.HeroObject == mobileParty.LeaderHero)
                        {
                            mobileParty.MemberRoster.AddToCounts(element.Character, -1);
                            mobileParty.RemovePartyLeader();
                            DisbandPartyAction.StartDisband(mobileParty);
                            // In both branches the hero is marked Fugitive only after leaving the
                            // roster, and the fugitive event is raised after the state change.
                            element.Character.HeroObject.ChangeState(CharacterStates.Fugitive);
                            CampaignEventDispatcher.Instance.OnCharacterBecameFugitive(element.Character.HeroObject);
                        } else
                        {
                            mobileParty.MemberRoster.AddToCounts(element.Character, -1);
                            element.Character.HeroObject.ChangeState(CharacterStates.Fugitive);
                            CampaignEventDispatcher.Instance.OnCharacterBecameFugitive(element.Character.HeroObject);
                        }
                        // Empty defaults let the message still be built when the party or hero
                        // name is null.
                        string mp_name = "";
                        string hr_name = "";
                        if (mobileParty.Name != null)
                        {
                            mp_name = mobileParty.Name.ToString();
                        }
                        if (element.Character.Name != null)
                        {
                            hr_name = element.Character.Name.ToString();
                        }
                        InformationManager.DisplayMessage(new InformationMessage(mp_name + " : " + hr_name + " : An enemy lord has been detected as a party member. Enemy lords will be removed from the party.", Colors.Red));
                    }
                }
            }
        }
    }
}
