// Stand-in for the game (Mount & Blade II: Bannerlord): the actions, encounters, conversations, game states,
// menus and game behaviours of TaleWorlds.CampaignSystem, and Helpers. Not the game itself: only the members
// the mod calls, each doing a small real version of its work.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class EnterSettlementAction
    {
        public static void ApplyForParty(MobileParty mobileParty, Settlement settlement)
        {
            mobileParty.CurrentSettlement = settlement;
            mobileParty.Position2D = settlement.Position2D;
            settlement.PartyList.Add(mobileParty);
            CampaignEvents.SettlementEntered.Invoke(mobileParty, settlement, mobileParty.LeaderHero);
        }
    }

    public static class LeaveSettlementAction
    {
        public static void ApplyForParty(MobileParty mobileParty)
        {
            mobileParty.CurrentSettlement?.PartyList.Remove(mobileParty);
            mobileParty.CurrentSettlement = null;
        }
    }

    public static class SetPartyAiAction
    {
        public static void GetActionForEscortingParty(MobileParty owner, MobileParty mobileParty) => owner.Ai.SetMoveEscortParty(mobileParty);
    }

    public static class StartBattleAction
    {
        public static void Apply(PartyBase attackerParty, PartyBase defenderParty) => new MapEvent(attackerParty, defenderParty);
    }

    public static class DisbandPartyAction
    {
        public static void StartDisband(MobileParty disbandParty)
        {
            disbandParty.IsDisbanding = true;
            CampaignEvents.OnPartyDisbandStartedEvent.Invoke(disbandParty);
        }
    }

    public static class ChangeGovernorAction
    {
        public static void Apply(Town fortification, Hero governor)
        {
            Hero oldGovernor = fortification.Governor;
            if (oldGovernor != null) oldGovernor.GovernorOf = null;
            fortification.Governor = governor;
            governor.GovernorOf = fortification;
            CampaignEvents.OnGovernorChangedEvent.Invoke(fortification, oldGovernor, governor);
        }
    }

    public static class TakePrisonerAction
    {
        /// <summary>The hero leaves his party and joins the capturer's prisoners; the game then tells its listeners.</summary>
        public static void Apply(PartyBase capturerParty, Hero prisonerCharacter)
        {
            prisonerCharacter.PartyBelongedTo?.MemberRoster.AddToCounts(prisonerCharacter.CharacterObject, -1);
            capturerParty.MobileParty.PrisonRoster.AddToCounts(prisonerCharacter.CharacterObject, 1);
            prisonerCharacter.PartyBelongedToAsPrisoner = capturerParty;
            prisonerCharacter.ChangeState(Hero.CharacterStates.Prisoner);
            CampaignEvents.HeroPrisonerTaken.Invoke(capturerParty, prisonerCharacter);
        }
    }

    public static class EndCaptivityAction
    {
        public static void ApplyByReleasedAfterBattle(Hero character)
        {
            character.PartyBelongedToAsPrisoner?.MobileParty?.PrisonRoster.AddToCounts(character.CharacterObject, -1);
            character.PartyBelongedToAsPrisoner = null;
            // No release event is raised here. The game's EndCaptivityAction notifies campaign
            // listeners when a prisoner is released.
            character.ChangeState(Hero.CharacterStates.Released);
        }
    }

    public static class KillCharacterAction
    {
        public enum KillCharacterActionDetail
        {
            None,
            Murdered,
            DiedInLabor,
            DiedOfOldAge,
            DiedInBattle,
            WoundedInBattle,
            Executed,
            Lost
        }

        /// <summary>The game is told before the hero dies, while he still leads his party; he then leaves it, dead.</summary>
        public static void ApplyByBattle(Hero victim, Hero killer, bool showNotification = true)
        {
            CampaignEvents.BeforeHeroKilledEvent.Invoke(victim, killer, KillCharacterActionDetail.DiedInBattle, showNotification);
            MobileParty party = victim.PartyBelongedTo;
            if (party != null)
            {
                party.MemberRoster.AddToCounts(victim.CharacterObject, -1);
                if (party.LeaderHero == victim) party.RemovePartyLeader();
            }
            victim.ChangeState(Hero.CharacterStates.Dead);
            CampaignEvents.HeroKilledEvent.Invoke(victim, killer, KillCharacterActionDetail.DiedInBattle, showNotification);
        }
    }

    public static class TeleportHeroAction
    {
        public enum TeleportationDetail
        {
            ImmediateTeleportToSettlement,
            ImmediateTeleportToParty,
            ImmediateTeleportToPartyAsPartyLeader,
            DelayedTeleportToSettlement,
            DelayedTeleportToParty,
            DelayedTeleportToPartyAsPartyLeader
        }

        public static void ApplyImmediateTeleportToPartyAsPartyLeader(Hero hero, MobileParty party) => ApplyInternal(hero, null, party, TeleportationDetail.ImmediateTeleportToPartyAsPartyLeader);

        public static void ApplyDelayedTeleportToPartyAsPartyLeader(Hero hero, MobileParty party) => ApplyInternal(hero, null, party, TeleportationDetail.DelayedTeleportToPartyAsPartyLeader);

        /// <summary>At once the hero joins and leads the party; delayed, he travels and the game is told.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyInternal(Hero hero, Settlement targetSettlement, MobileParty targetParty, TeleportationDetail detail)
        {
            if (detail == TeleportationDetail.ImmediateTeleportToPartyAsPartyLeader)
            {
                JoinAsLeader(hero, targetParty);
            }
            else
            {
                hero.ChangeState(Hero.CharacterStates.Traveling);
                CampaignEvents.OnHeroTeleportationRequestedEvent.Invoke(hero, targetSettlement, targetParty, detail);
            }
        }

        internal static void JoinAsLeader(Hero hero, MobileParty party)
        {
            hero.PartyBelongedTo?.MemberRoster.AddToCounts(hero.CharacterObject, -1);
            hero.StayingInSettlement = null;
            hero.ChangeState(Hero.CharacterStates.Active);
            party.MemberRoster.AddToCounts(hero.CharacterObject, 1, true);
            party.PartyComponent.ChangePartyLeader(hero);
        }
    }

    public static class SellItemsAction
    {
        /// <summary>The goods move from the receiver (who is paid) to the payer.</summary>
        public static void Apply(PartyBase receiverParty, PartyBase payerParty, ItemRosterElement subject, int number, Settlement currentSettlement = null)
        {
            int price = subject.EquipmentElement.Item.Value * number;
            receiverParty.ItemRoster.AddToCounts(subject.EquipmentElement, -number);
            payerParty.ItemRoster.AddToCounts(subject.EquipmentElement, number);
            if (payerParty.LeaderHero != null) payerParty.LeaderHero.Gold -= price;
            if (receiverParty.Settlement?.Town != null) receiverParty.Settlement.Town.Gold += price;
            else if (receiverParty.Settlement?.Village != null) receiverParty.Settlement.Village.Gold += price;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Encounters
{
    public class PlayerEncounter
    {
        public static PlayerEncounter Current { get; set; }

        public static bool LeaveEncounter { get; set; }

        public static MapEvent Battle => MobileParty.MainParty?.MapEvent;

        public PartyBase EncounteredParty { get; }

        public BattleSideEnum PlayerSide => PartyBase.MainParty.Side;

        private PlayerEncounter(PartyBase encounteredParty)
        {
            EncounteredParty = encounteredParty;
        }

        public static void Start(PartyBase attackerParty, PartyBase defenderParty)
        {
            Current = new PlayerEncounter(attackerParty == PartyBase.MainParty ? defenderParty : attackerParty);
            // Prints the encountered party's name to the console, which the game does not do.
            Console.WriteLine("[encounter] with " + Current.EncounteredParty.Name);
        }
    }
}

namespace TaleWorlds.CampaignSystem.Conversation
{
    public class ConversationCharacterData
    {
        public CharacterObject Character;
        public PartyBase Party;

        /// <summary>
        /// Only the character and party are kept here. The game's ConversationCharacterData also
        /// keeps the flags for no horse, no weapon, spawning after a fight, civilian equipment and
        /// bodyguards.
        /// </summary>
        public ConversationCharacterData(CharacterObject character, PartyBase party = null, bool noHorse = false, bool noWeapon = false, bool spawnAfterFight = false, bool isCivilianEquipmentRequiredForLeader = false, bool isCivilianEquipmentRequiredForBodyGuardCharacters = false, bool noBodyguards = false)
        {
            Character = character;
            Party = party;
        }
    }

    public static class CampaignMapConversation
    {
        public static void OpenConversation(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData) =>
            Campaign.Current.ConversationManager.OpenMapConversation(playerCharacterData, conversationPartnerData);
    }

    /// <summary>A line of a conversation: said in one state (its input token), it leads to the next (its output token).</summary>
    public class ConversationSentence
    {
        public delegate bool OnConditionDelegate();

        public delegate void OnConsequenceDelegate();

        public string InputToken;
        public string OutputToken;
        public TextObject Text;
        public OnConditionDelegate OnCondition;
        public OnConsequenceDelegate OnConsequence;
        public int Priority;
        public bool IsPlayer;

        internal bool Holds() => OnCondition == null || OnCondition();
    }

    public class DialogFlow
    {
        private string _token;
        private int _priority;

        internal List<ConversationSentence> Lines { get; } = new List<ConversationSentence>();

        public static DialogFlow CreateDialogFlow(string inputToken, int priority = 100) => new DialogFlow { _token = inputToken, _priority = priority };

        /// <summary>
        /// The speaker and listener lists are ignored here, while the game uses them to choose who
        /// says and hears the line.
        /// </summary>
        public DialogFlow NpcLine(TextObject npcText, List<string> speakerList = null, List<string> listenerList = null)
        {
            Lines.Add(new ConversationSentence { InputToken = _token, Text = npcText, Priority = _priority });
            return this;
        }

        public DialogFlow Condition(ConversationSentence.OnConditionDelegate conditionDelegate)
        {
            Lines.Last().OnCondition = conditionDelegate;
            return this;
        }

        public DialogFlow GotoDialogState(string state)
        {
            Lines.Last().OutputToken = _token = state;
            return this;
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public class MapState : TaleWorlds.Core.GameState
    {
        public List<MobileParty> ArmiesCreated { get; } = new List<MobileParty>();

        public void OnArmyCreated(MobileParty mobileParty) => ArmiesCreated.Add(mobileParty);
    }

    public class ClanState : TaleWorlds.Core.GameState
    {
        public PartyBase InitialSelectedParty { get; }

        public ClanState(PartyBase initialSelectedParty)
        {
            InitialSelectedParty = initialSelectedParty;
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public class MenuContext
    {
    }

    /// <summary>
    /// Both menu classes are empty here. The game's MenuCallbackArgs carries the MenuContext and
    /// the option's settings for menu callbacks.
    /// </summary>
    public class MenuCallbackArgs
    {
    }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    /// <summary>A leaderless lord party waits two days for a leader, then disbands.</summary>
    public class DisbandPartyCampaignBehavior : CampaignBehaviorBase
    {
        private readonly Dictionary<MobileParty, CampaignTime> _partiesThatWaitForDisband = new Dictionary<MobileParty, CampaignTime>();

        public override void RegisterEvents() => CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, HourlyTick);

        public override void SyncData(IDataStore dataStore)
        {
        }

        public bool IsPartyWaitingForDisband(MobileParty party) => _partiesThatWaitForDisband.ContainsKey(party);

        private void HourlyTick()
        {
            foreach (MobileParty party in MobileParty.All.Where(p => p.IsLordParty && !p.IsDisbanding).ToList())
            {
                bool waiting = party.LeaderHero == null && !Campaign.Current.GetCampaignBehavior<TeleportationCampaignBehavior>().IsPartyAwaitingLeader(party);
                if (!waiting)
                {
                    _partiesThatWaitForDisband.Remove(party);
                }
                else if (!_partiesThatWaitForDisband.ContainsKey(party))
                {
                    _partiesThatWaitForDisband[party] = CampaignTime.HoursFromNow(48);
                }
                else if (_partiesThatWaitForDisband[party].IsPast)
                {
                    _partiesThatWaitForDisband.Remove(party);
                    DisbandPartyAction.StartDisband(party);
                }
            }
        }
    }

    /// <summary>A hero sent to lead a party travels there for six hours.</summary>
    public class TeleportationCampaignBehavior : CampaignBehaviorBase
    {
        private readonly Dictionary<Hero, (MobileParty Party, CampaignTime Arrival)> _heroesToTeleport = new Dictionary<Hero, (MobileParty, CampaignTime)>();

        public override void RegisterEvents()
        {
            CampaignEvents.OnHeroTeleportationRequestedEvent.AddNonSerializedListener(this, OnHeroTeleportationRequested);
            CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, HourlyTick);
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        public bool GetTargetOfTeleportingHero(Hero teleportingHero, out bool isGovernor, out bool isPartyLeader, out IMapPoint target)
        {
            isGovernor = false;
            isPartyLeader = _heroesToTeleport.TryGetValue(teleportingHero, out var entry);
            target = entry.Party;
            return isPartyLeader;
        }

        internal bool IsPartyAwaitingLeader(MobileParty party) => _heroesToTeleport.Values.Any(e => e.Party == party);

        private void OnHeroTeleportationRequested(Hero hero, Settlement targetSettlement, MobileParty targetParty, TeleportHeroAction.TeleportationDetail detail)
        {
            if (detail == TeleportHeroAction.TeleportationDetail.DelayedTeleportToPartyAsPartyLeader)
            {
                _heroesToTeleport[hero] = (targetParty, CampaignTime.HoursFromNow(6));
            }
        }

        private void HourlyTick()
        {
            foreach (var pair in _heroesToTeleport.Where(p => p.Value.Arrival.IsPast).ToList())
            {
                _heroesToTeleport.Remove(pair.Key);
                TeleportHeroAction.JoinAsLeader(pair.Key, pair.Value.Party);
            }
        }
    }

    /// <summary>A lord party entering a fortification of its clan leaves half of its regular troops to the garrison.</summary>
    public class GarrisonTroopsCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() => CampaignEvents.SettlementEntered.AddNonSerializedListener(this, OnSettlementEntered);

        public override void SyncData(IDataStore dataStore)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSettlementEntered(MobileParty mobileParty, Settlement settlement, Hero hero)
        {
            if (mobileParty != null && mobileParty.IsLordParty && settlement.Town?.GarrisonParty != null && settlement.OwnerClan == mobileParty.ActualClan)
            {
                foreach (TroopRosterElement element in mobileParty.MemberRoster.GetTroopRoster().Where(e => !e.Character.IsHero))
                {
                    mobileParty.MemberRoster.AddToCounts(element.Character, -element.Number / 2);
                    settlement.Town.GarrisonParty.MemberRoster.AddToCounts(element.Character, element.Number / 2);
                }
            }
        }
    }

    /// <summary>A lord party entering a settlement recruits its notables' volunteers, while its wages allow.</summary>
    public class RecruitmentCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() => CampaignEvents.SettlementEntered.AddNonSerializedListener(this, OnSettlementEntered);

        public override void SyncData(IDataStore dataStore)
        {
        }

        private void OnSettlementEntered(MobileParty mobileParty, Settlement settlement, Hero hero)
        {
            if (mobileParty != null && mobileParty.IsLordParty && mobileParty.LeaderHero != null && mobileParty != MobileParty.MainParty)
            {
                RecruitVolunteersFromNotable(mobileParty, settlement);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecruitVolunteersFromNotable(MobileParty mobileParty, Settlement settlement)
        {
            if (mobileParty.TotalWage >= mobileParty.PaymentLimit)
            {
                return;
            }
            foreach (Hero notable in settlement.Notables)
            {
                int max = Campaign.Current.Models.VolunteerModel.MaximumIndexHeroCanRecruitFromHero(mobileParty.LeaderHero, notable);
                for (int i = 0; i < max; i++)
                {
                    CharacterObject troop = notable.VolunteerTypes[i];
                    if (troop != null && mobileParty.Party.NumberOfAllMembers < mobileParty.LimitedPartySize && mobileParty.LeaderHero.Gold >= Campaign.Current.Models.PartyWageModel.GetTroopRecruitmentCost(troop, mobileParty.LeaderHero))
                    {
                        GetRecruitVolunteerFromIndividual(mobileParty, troop, notable, i);
                    }
                }
            }
        }

        private void GetRecruitVolunteerFromIndividual(MobileParty side1Party, CharacterObject subject, Hero individual, int bitCode)
        {
            side1Party.LeaderHero.Gold -= Campaign.Current.Models.PartyWageModel.GetTroopRecruitmentCost(subject, side1Party.LeaderHero);
            individual.VolunteerTypes[bitCode] = null;
            side1Party.MemberRoster.AddToCounts(subject, 1);
        }
    }

    public class EncounterGameMenuBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Registers nothing here. The game's EncounterGameMenuBehavior adds the encounter menus
        /// when the session launches.
        /// </summary>
        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        public bool IsSurrenderOffered(MenuCallbackArgs args) => game_menu_encounter_surrender_on_condition(args);

        /// <summary>Surrender is offered when the main party has no healthy men left to fight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool game_menu_encounter_surrender_on_condition(MenuCallbackArgs args) => MobileParty.MainParty.MemberRoster.TotalHealthyCount == 0;
    }

    public class TradeSkillCampaingBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
        }
    }

    /// <summary>At session launch each village gets the nearest town of its own faction within 150 as its trade bound.</summary>
    internal class VillageTradeBoundCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() => CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, starter =>
        {
            foreach (Settlement settlement in Settlement.All.Where(s => s.IsVillage).ToList())
            {
                TryToAssignTradeBoundForVillage(settlement.Village);
            }
        });

        public override void SyncData(IDataStore dataStore)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryToAssignTradeBoundForVillage(Village village)
        {
            Settlement town = Helpers.SettlementHelper.FindNearestSettlement(s => s.IsTown && s.MapFaction == village.Settlement.MapFaction, village.Settlement);
            if (town != null && Campaign.Current.Models.MapDistanceModel.GetDistance(town, village.Settlement) <= 150)
            {
                typeof(Village).GetProperty("TradeBound").SetValue(village, town);
            }
        }
    }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors.AiBehaviors
{
    public static class AiVisitSettlementBehavior
    {
        /// <summary>The volunteers in the notables' slots the hero may recruit from.</summary>
        public static int ApproximateNumberOfVolunteersCanBeRecruitedFromSettlement(Hero hero, Settlement settlement) =>
            settlement.Notables.Sum(n => n.VolunteerTypes.Take(Campaign.Current.Models.VolunteerModel.MaximumIndexHeroCanRecruitFromHero(hero, n)).Count(v => v != null));
    }
}

namespace SandBox.CampaignBehaviors
{
    using TaleWorlds.CampaignSystem;

    public class LordConversationsCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Registers nothing here. The game's behaviour adds the lord conversation lines when the
        /// session launches.
        /// </summary>
        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        public bool IsAllyThanksShown() => conversation_ally_thanks_after_helping_in_battle_on_condition();

        /// <summary>A lord (not of the player's clan) who fought on the player's side in the won battle thanks him.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool conversation_ally_thanks_after_helping_in_battle_on_condition()
        {
            MapEvent mapEvent = MapEvent.PlayerMapEvent;
            Hero hero = Hero.OneToOneConversationHero;
            if (mapEvent != null && hero != null && hero.Clan != Clan.PlayerClan && mapEvent.WinningSide == PartyBase.MainParty.Side
                && mapEvent.InvolvedParties.Any(p => p.LeaderHero == hero && p.Side == PartyBase.MainParty.Side))
            {
                MBTextManager.SetTextVariable("GREETING_SENTENCE", GameTexts.FindText("ally_thanks_after_helping_in_battle", null));
                return true;
            }
            return false;
        }
    }
}

namespace Helpers
{
    using TaleWorlds.CampaignSystem;

    public static class MobilePartyHelper
    {
        /// <summary>A new lord party for the hero, where he is.</summary>
        public static MobileParty CreateNewClanMobileParty(Hero hero, Clan clan, out bool fromMainClan)
        {
            fromMainClan = clan == Clan.PlayerClan;
            Settlement settlement = hero.CurrentSettlement;
            return LordPartyComponent.CreateLordParty(null, hero, settlement?.Position2D ?? default, 0f, settlement, hero);
        }
    }

    public static class SettlementHelper
    {
        public static Settlement FindNearestSettlement(Func<Settlement, bool> condition, IMapPoint toMapPoint = null)
        {
            Vec2 position = (toMapPoint ?? MobileParty.MainParty).Position2D;
            return Settlement.All.Where(s => s != toMapPoint && condition(s)).OrderBy(s => s.Position2D.DistanceSquared(position)).FirstOrDefault();
        }

        public static Settlement FindNearestTown(Func<Settlement, bool> condition = null, IMapPoint toMapPoint = null) =>
            FindNearestSettlement(s => s.IsTown && (condition == null || condition(s)), toMapPoint);

        public static Settlement FindNearestCastle(Func<Settlement, bool> condition = null, IMapPoint toMapPoint = null) =>
            FindNearestSettlement(s => s.IsCastle && (condition == null || condition(s)), toMapPoint);
    }
}
