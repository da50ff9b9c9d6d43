// Stand-in for the game (Mount & Blade II: Bannerlord): the campaign of TaleWorlds.CampaignSystem, its time,
// events, behaviours, data store and models. Not the game itself: only the members the mod calls, each doing a
// small real version of its work, plus what lets a caller build a small world and let time pass.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.CampaignSystem
{
    /// <summary>
    /// Models a single current campaign. The constructor makes itself and its game current, resets
    /// shared screen and conversation state, and adds the built-in behaviours; Start has every
    /// behaviour register its events and then fires the session-launched event. RunHours advances
    /// time in whole hours. Each hour it ends every open battle, ticks the AI of each active party
    /// other than the main party, fires the hourly event, and fires the daily event every 24 hours.
    /// Events keep a linked list of listeners and call them oldest first. Save and Load pass every
    /// behaviour through one keyed store, and conversations pick their lines by token and priority.
    /// </summary>
    public class Campaign
    {
        public static Campaign Current { get; private set; }

        public static float AverageDistanceBetweenTwoFortifications => 30f;

        public Game Game { get; }

        public GameModels Models { get; } = new GameModels();

        public CampaignEvents CampaignEvents { get; } = new CampaignEvents();

        public CampaignBehaviorManager CampaignBehaviorManager { get; } = new CampaignBehaviorManager();

        public CampaignInformationManager CampaignInformationManager { get; } = new CampaignInformationManager();

        public VisualTrackerManager VisualTrackerManager { get; } = new VisualTrackerManager();

        public QuestManager QuestManager { get; } = new QuestManager();

        public MapEventManager MapEventManager { get; } = new MapEventManager();

        public ConversationManager ConversationManager { get; } = new ConversationManager();

        public MenuContext CurrentMenuContext { get; set; }

        public double CurrentHours { get; private set; }

        public List<Kingdom> Kingdoms { get; } = new List<Kingdom>();

        public List<Clan> Clans { get; } = new List<Clan>();

        public List<Hero> Heroes { get; } = new List<Hero>();

        public List<Settlement> SettlementList { get; } = new List<Settlement>();

        public IEnumerable<Settlement> Settlements => SettlementList;

        public List<MobileParty> MobileParties { get; } = new List<MobileParty>();

        internal HashSet<(IFaction, IFaction)> Wars { get; } = new HashSet<(IFaction, IFaction)>();

        internal Dictionary<(Hero, Hero), int> Relations { get; } = new Dictionary<(Hero, Hero), int>();

        public Clan PlayerClan { get; set; }

        public Hero MainHero { get; set; }

        public MobileParty MainParty { get; set; }

        /// <summary>A new campaign on the map: the game's own behaviours are added; the modules add theirs at start.</summary>
        public Campaign()
        {
            Current = this;
            Game = new Game(this);
            Game.Current = Game;
            Game.GameStateManager.PushState(new MapState());
            InformationManager.Clear();
            ScreenManager.Clear();
            Encounters.PlayerEncounter.Current = null;
            TaleWorlds.CampaignSystem.Settlements.Locations.LocationComplex.Current = null;
            Hero.OneToOneConversationHero = null;
            foreach (CampaignBehaviorBase behavior in new CampaignBehaviorBase[]
            {
                new DisbandPartyCampaignBehavior(), new TeleportationCampaignBehavior(), new GarrisonTroopsCampaignBehavior(),
                new RecruitmentCampaignBehavior(), new EncounterGameMenuBehavior(), new TradeSkillCampaingBehavior(),
                new VillageTradeBoundCampaignBehavior(), new SandBox.CampaignBehaviors.LordConversationsCampaignBehavior()
            })
            {
                CampaignBehaviorManager.AddBehavior(behavior);
            }
        }

        public T GetCampaignBehavior<T>() where T : CampaignBehaviorBase => CampaignBehaviorManager.Behaviors.OfType<T>().FirstOrDefault();

        public void Start(CampaignGameStarter starter)
        {
            foreach (CampaignBehaviorBase behavior in CampaignBehaviorManager.Behaviors.ToList())
            {
                behavior.RegisterEvents();
            }
            CampaignEvents.OnSessionLaunchedEvent.Invoke(starter);
        }

        /// <summary>Saves every behaviour's data into a store, as the game does when the player saves.</summary>
        public DataStore Save()
        {
            var store = new DataStore();
            foreach (CampaignBehaviorBase behavior in CampaignBehaviorManager.Behaviors)
            {
                behavior.SyncData(store);
            }
            return store;
        }

        /// <summary>Loads every behaviour's data from a store, then tells the game load finished.</summary>
        public void Load(DataStore store)
        {
            store.IsLoading = true;
            foreach (CampaignBehaviorBase behavior in CampaignBehaviorManager.Behaviors)
            {
                behavior.SyncData(store);
            }
            store.IsLoading = false;
            CampaignEvents.OnGameLoadFinishedEvent.Invoke();
        }

        /// <summary>Lets time pass hour by hour: each party's AI chooses and moves, battles end, hourly and daily ticks.</summary>
        public void RunHours(int hours)
        {
            for (int i = 0; i < hours; i++)
            {
                CurrentHours += 1;
                foreach (MapEvent mapEvent in MapEventManager.MapEvents.ToList())
                {
                    mapEvent.FinishBattle();
                }
                foreach (MobileParty party in MobileParties.Where(p => p.IsActive && p != MainParty).ToList())
                {
                    party.Ai.Tick();
                }
                CampaignEvents.HourlyTickEvent.Invoke();
                if ((int)CurrentHours % 24 == 0)
                {
                    CampaignEvents.DailyTickEvent.Invoke();
                }
            }
        }

        public void RunDays(int days) => RunHours(days * 24);
    }

    public class CampaignBehaviorManager
    {
        private readonly List<CampaignBehaviorBase> _campaignBehaviors = new List<CampaignBehaviorBase>();

        public IEnumerable<CampaignBehaviorBase> Behaviors => _campaignBehaviors;

        public void AddBehavior(CampaignBehaviorBase behavior) => _campaignBehaviors.Add(behavior);
    }

    public class CampaignGameStarter : IGameStarter
    {
        private readonly Campaign _campaign;

        public CampaignGameStarter(Campaign campaign)
        {
            _campaign = campaign;
        }

        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => _campaign.CampaignBehaviorManager.AddBehavior(campaignBehavior);

        public ConversationSentence AddPlayerLine(string id, string inputToken, string outputToken, string text, ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate, int priority = 100) =>
            _campaign.ConversationManager.AddSentence(new ConversationSentence { InputToken = inputToken, OutputToken = outputToken, Text = new TextObject(text), OnCondition = conditionDelegate, OnConsequence = consequenceDelegate, Priority = priority, IsPlayer = true });
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);
    }

    public interface IDataStore
    {
        bool IsLoading { get; }

        bool SyncData<T>(string key, ref T data);
    }

    /// <summary>The save: keeps what SyncData hands it, by key, and hands it back when loading.</summary>
    public class DataStore : IDataStore
    {
        private readonly Dictionary<string, object> _data = new Dictionary<string, object>();

        public bool IsLoading { get; set; }

        public bool SyncData<T>(string key, ref T data)
        {
            if (!IsLoading)
            {
                _data[key] = data;
                return true;
            }
            if (_data.TryGetValue(key, out object value))
            {
                data = (T)value;
                return true;
            }
            return false;
        }
    }

    public struct CampaignTime : IComparable<CampaignTime>
    {
        private readonly double _hours;

        private CampaignTime(double hours)
        {
            _hours = hours;
        }

        public static CampaignTime Now => new CampaignTime(Campaign.Current.CurrentHours);

        public static CampaignTime HoursFromNow(float hours) => new CampaignTime(Campaign.Current.CurrentHours + hours);

        /// <summary>The ticks of an hour run once it has begun (the game's run just after it), so a time reached is past.</summary>
        public bool IsPast => _hours <= Campaign.Current.CurrentHours;

        public float ElapsedDaysUntilNow => (float)((Campaign.Current.CurrentHours - _hours) / 24);

        public int GetHourOfDay => (int)(_hours % 24);

        public int CompareTo(CampaignTime other) => _hours.CompareTo(other._hours);

        public override string ToString() => $"Day {(int)(_hours / 24)}, {GetHourOfDay}:00";
    }

    public interface IMbEvent<T1, T2>
    {
        void AddNonSerializedListener(object owner, Action<T1, T2> action);
    }

    /// <summary>An event: listeners are chained from the newest (head) to the oldest; they run oldest first.</summary>
    public class MbEventBase<TAction> where TAction : Delegate
    {
        private class EventHandlerRec
        {
            public object Owner;
            public TAction Action;
            public EventHandlerRec Next;
        }

        private EventHandlerRec _nonSerializedListenerList;

        public void AddNonSerializedListener(object owner, TAction action)
        {
            _nonSerializedListenerList = new EventHandlerRec { Owner = owner, Action = action, Next = _nonSerializedListenerList };
        }

        public void ClearListeners(object owner)
        {
            EventHandlerRec previous = null;
            for (EventHandlerRec rec = _nonSerializedListenerList; rec != null; rec = rec.Next)
            {
                if (rec.Owner == owner)
                {
                    if (previous == null) _nonSerializedListenerList = rec.Next; else previous.Next = rec.Next;
                }
                else
                {
                    previous = rec;
                }
            }
        }

        protected IEnumerable<TAction> Listeners()
        {
            var list = new List<TAction>();
            for (EventHandlerRec rec = _nonSerializedListenerList; rec != null; rec = rec.Next)
            {
                list.Add(rec.Action);
            }
            list.Reverse();
            return list;
        }
    }

    public class MbEvent : MbEventBase<Action>
    {
        public void Invoke()
        {
            foreach (Action action in Listeners()) action();
        }
    }

    public class MbEvent<T> : MbEventBase<Action<T>>
    {
        public void Invoke(T t)
        {
            foreach (Action<T> action in Listeners()) action(t);
        }
    }

    public class MbEvent<T1, T2> : MbEventBase<Action<T1, T2>>, IMbEvent<T1, T2>
    {
        public void Invoke(T1 t1, T2 t2)
        {
            foreach (Action<T1, T2> action in Listeners()) action(t1, t2);
        }
    }

    public class MbEvent<T1, T2, T3> : MbEventBase<Action<T1, T2, T3>>
    {
        public void Invoke(T1 t1, T2 t2, T3 t3)
        {
            foreach (Action<T1, T2, T3> action in Listeners()) action(t1, t2, t3);
        }
    }

    public class MbEvent<T1, T2, T3, T4> : MbEventBase<Action<T1, T2, T3, T4>>
    {
        public void Invoke(T1 t1, T2 t2, T3 t3, T4 t4)
        {
            foreach (Action<T1, T2, T3, T4> action in Listeners()) action(t1, t2, t3, t4);
        }
    }

    /// <summary>The campaign's events; each campaign has its own.</summary>
    public class CampaignEvents
    {
        private static CampaignEvents Instance => Campaign.Current.CampaignEvents;

        private readonly MbEvent<MobileParty, PartyThinkParams> _aiHourlyTickEvent = new MbEvent<MobileParty, PartyThinkParams>();
        private readonly MbEvent _dailyTickEvent = new MbEvent();
        private readonly MbEvent _hourlyTickEvent = new MbEvent();
        private readonly MbEvent _onGameLoadFinishedEvent = new MbEvent();
        private readonly MbEvent<MobileParty> _mobilePartyCreated = new MbEvent<MobileParty>();
        private readonly MbEvent<MobileParty> _onPartyDisbandStartedEvent = new MbEvent<MobileParty>();
        private readonly MbEvent<MobileParty> _partyRemovedFromArmyEvent = new MbEvent<MobileParty>();
        private readonly MbEvent<MapEvent> _mapEventEnded = new MbEvent<MapEvent>();
        private readonly MbEvent<CampaignGameStarter> _onSessionLaunchedEvent = new MbEvent<CampaignGameStarter>();
        private readonly MbEvent<PartyBase, Hero> _heroPrisonerTaken = new MbEvent<PartyBase, Hero>();
        private readonly MbEvent<Town, Hero, Hero> _onGovernorChangedEvent = new MbEvent<Town, Hero, Hero>();
        private readonly MbEvent<Hero, Hero, MobileParty, bool> _onPlayerCharacterChangedEvent = new MbEvent<Hero, Hero, MobileParty, bool>();
        private readonly MbEvent<Hero, Hero, KillCharacterAction.KillCharacterActionDetail, bool> _beforeHeroKilledEvent = new MbEvent<Hero, Hero, KillCharacterAction.KillCharacterActionDetail, bool>();
        private readonly MbEvent<Hero, Hero, KillCharacterAction.KillCharacterActionDetail, bool> _heroKilledEvent = new MbEvent<Hero, Hero, KillCharacterAction.KillCharacterActionDetail, bool>();
        private readonly MbEvent<Hero, Settlement, MobileParty, TeleportHeroAction.TeleportationDetail> _onHeroTeleportationRequestedEvent = new MbEvent<Hero, Settlement, MobileParty, TeleportHeroAction.TeleportationDetail>();
        private readonly MbEvent<MobileParty, Settlement, Hero> _settlementEntered = new MbEvent<MobileParty, Settlement, Hero>();
        private readonly MbEvent<Hero> _characterBecameFugitive = new MbEvent<Hero>();
        private readonly MbEvent<Army> _armyCreated = new MbEvent<Army>();

        public static MbEvent<MobileParty, PartyThinkParams> AiHourlyTickEvent => Instance._aiHourlyTickEvent;
        public static MbEvent DailyTickEvent => Instance._dailyTickEvent;
        public static MbEvent HourlyTickEvent => Instance._hourlyTickEvent;
        public static MbEvent OnGameLoadFinishedEvent => Instance._onGameLoadFinishedEvent;
        public static MbEvent<MobileParty> MobilePartyCreated => Instance._mobilePartyCreated;
        public static MbEvent<MobileParty> OnPartyDisbandStartedEvent => Instance._onPartyDisbandStartedEvent;
        public static MbEvent<MobileParty> PartyRemovedFromArmyEvent => Instance._partyRemovedFromArmyEvent;
        public static MbEvent<MapEvent> MapEventEnded => Instance._mapEventEnded;
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent => Instance._onSessionLaunchedEvent;
        public static MbEvent<PartyBase, Hero> HeroPrisonerTaken => Instance._heroPrisonerTaken;
        public static MbEvent<Town, Hero, Hero> OnGovernorChangedEvent => Instance._onGovernorChangedEvent;
        public static MbEvent<Hero, Hero, MobileParty, bool> OnPlayerCharacterChangedEvent => Instance._onPlayerCharacterChangedEvent;
        public static MbEvent<Hero, Hero, KillCharacterAction.KillCharacterActionDetail, bool> BeforeHeroKilledEvent => Instance._beforeHeroKilledEvent;
        public static MbEvent<Hero, Hero, KillCharacterAction.KillCharacterActionDetail, bool> HeroKilledEvent => Instance._heroKilledEvent;
        public static MbEvent<Hero, Settlement, MobileParty, TeleportHeroAction.TeleportationDetail> OnHeroTeleportationRequestedEvent => Instance._onHeroTeleportationRequestedEvent;
        public static MbEvent<MobileParty, Settlement, Hero> SettlementEntered => Instance._settlementEntered;
        public static MbEvent<Hero> CharacterBecameFugitive => Instance._characterBecameFugitive;
        public static MbEvent<Army> ArmyCreated => Instance._armyCreated;
    }

    public class CampaignEventDispatcher
    {
        public static CampaignEventDispatcher Instance { get; } = new CampaignEventDispatcher();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AiHourlyTick(MobileParty party, PartyThinkParams partyThinkParams) => CampaignEvents.AiHourlyTickEvent.Invoke(party, partyThinkParams);

        public void OnCharacterBecameFugitive(Hero hero) => CampaignEvents.CharacterBecameFugitive.Invoke(hero);

        private void OnArmyCreated(Army army) => CampaignEvents.ArmyCreated.Invoke(army);
    }

    public interface IFaction
    {
        TextObject Name { get; }

        bool IsAtWarWith(IFaction other);
    }

    public static class FactionManager
    {
        public static void DeclareWar(IFaction faction1, IFaction faction2)
        {
            Campaign.Current.Wars.Add((faction1, faction2));
            Campaign.Current.Wars.Add((faction2, faction1));
        }

        public static bool IsAtWarAgainstFaction(IFaction faction1, IFaction faction2) => faction1 != null && faction2 != null && Campaign.Current.Wars.Contains((faction1, faction2));

        public static bool IsAlliedWithFaction(IFaction faction1, IFaction faction2) => faction1 != null && faction1 == faction2;
    }

    public static class CharacterRelationManager
    {
        public static int GetHeroRelation(Hero hero1, Hero hero2) => Campaign.Current.Relations.TryGetValue((hero1, hero2), out int relation) ? relation : 0;

        public static void SetHeroRelation(Hero hero1, Hero hero2, int value)
        {
            Campaign.Current.Relations[(hero1, hero2)] = value;
            Campaign.Current.Relations[(hero2, hero1)] = value;
        }
    }

    public static class CampaignCheats
    {
        public static Hero GetHero(string heroName) => Campaign.Current.Heroes.FirstOrDefault(h => string.Equals(h.Name.ToString(), heroName, StringComparison.OrdinalIgnoreCase));

        public static bool CheckParameters(List<string> strings, int parameterCount) => strings.Count == parameterCount;

        public static bool CheckHelp(List<string> strings) => strings.Count > 0 && strings[0].ToLower() == "help";

        public static string ConcatenateString(List<string> strings) => string.Join(" ", strings);
    }

    public static class EncounterManager
    {
        public static void StartPartyEncounter(PartyBase attackerParty, PartyBase defenderParty) => Encounters.PlayerEncounter.Start(attackerParty, defenderParty);
    }

    public abstract class InformationData
    {
        public TextObject DescriptionText { get; }

        protected InformationData(TextObject description)
        {
            DescriptionText = description;
        }

        public abstract TextObject TitleText { get; }

        public abstract string SoundEventPath { get; }
    }

    public class CampaignInformationManager
    {
        public List<InformationData> MapNotices { get; } = new List<InformationData>();

        public event Action<InformationData> OnNewMapNotice;

        public void NewMapNoticeAdded(InformationData informationData)
        {
            MapNotices.Add(informationData);
            Console.WriteLine("[map notice] " + informationData.TitleText + ": " + informationData.DescriptionText);
            OnNewMapNotice?.Invoke(informationData);
        }
    }

    public class VisualTrackerManager
    {
        public HashSet<object> TrackedObjects { get; } = new HashSet<object>();

        public bool CheckTracked(Settlement settlement) => TrackedObjects.Contains(settlement);
    }

    public class QuestManager
    {
        public Dictionary<object, List<object>> TrackedObjects { get; } = new Dictionary<object, List<object>>();
    }

    public class ConversationManager
    {
        public List<(ConversationCharacterData Player, ConversationCharacterData Partner)> Conversations { get; } = new List<(ConversationCharacterData, ConversationCharacterData)>();

        /// <summary>The player's lines offered in the open conversation's current state.</summary>
        public List<ConversationSentence> PlayerLines { get; } = new List<ConversationSentence>();

        private readonly List<ConversationSentence> _sentences = new List<ConversationSentence>();

        public void AddDialogFlow(DialogFlow dialogFlow, object relatedObject = null) => _sentences.AddRange(dialogFlow.Lines);

        internal ConversationSentence AddSentence(ConversationSentence sentence)
        {
            _sentences.Add(sentence);
            return sentence;
        }

        /// <summary>Opens the conversation: the highest-priority "start" line whose condition holds is said, and the player's lines of its next state are offered.</summary>
        public void OpenMapConversation(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData)
        {
            Conversations.Add((playerCharacterData, conversationPartnerData));
            Hero.OneToOneConversationHero = conversationPartnerData.Character.HeroObject;
            Console.WriteLine("[conversation] with " + conversationPartnerData.Character.Name);
            PlayerLines.Clear();
            ConversationSentence start = _sentences.Where(s => !s.IsPlayer && s.InputToken == "start").OrderByDescending(s => s.Priority).FirstOrDefault(s => s.Holds());
            if (start != null)
            {
                Console.WriteLine("[conversation] " + conversationPartnerData.Character.Name + ": " + start.Text);
                GoToState(start.OutputToken);
            }
        }

        /// <summary>The player's click on an offered line: its consequence runs and the conversation goes to its state.</summary>
        public void ChoosePlayerLine(ConversationSentence line)
        {
            Console.WriteLine("[conversation] player: " + line.Text);
            line.OnConsequence?.Invoke();
            GoToState(line.OutputToken);
        }

        /// <summary>
        /// Only the player's lines are offered for the new state; a partner line whose input token
        /// is that state is never said here, unlike the game, where the partner answers with such a
        /// line before the player's next choices are shown.
        /// </summary>
        private void GoToState(string state)
        {
            PlayerLines.Clear();
            if (state == "close_window")
            {
                Hero.OneToOneConversationHero = null;
                return;
            }
            PlayerLines.AddRange(_sentences.Where(s => s.IsPlayer && s.InputToken == state && s.Holds()).OrderByDescending(s => s.Priority));
        }
    }

    public struct LocatableSearchData<T>
    {
        internal List<T> Found;
        internal int Index;
    }

    public struct AIBehaviorTuple : IEquatable<AIBehaviorTuple>
    {
        public IMapPoint Party;
        public AiBehavior AiBehavior;
        public bool WillGatherArmy;

        public AIBehaviorTuple(IMapPoint party, AiBehavior aiBehavior, bool willGatherArmy = false)
        {
            Party = party;
            AiBehavior = aiBehavior;
            WillGatherArmy = willGatherArmy;
        }

        public bool Equals(AIBehaviorTuple other) => Party == other.Party && AiBehavior == other.AiBehavior && WillGatherArmy == other.WillGatherArmy;

        public override bool Equals(object obj) => obj is AIBehaviorTuple other && Equals(other);

        public override int GetHashCode() => (Party?.GetHashCode() ?? 0) ^ (int)AiBehavior;
    }

    /// <summary>What a party's AI weighs in an hour: each (behaviour, target) with its score.</summary>
    public class PartyThinkParams
    {
        private readonly MBList<(AIBehaviorTuple, float)> _aiBehaviorScores = new MBList<(AIBehaviorTuple, float)>();

        public MobileParty MobilePartyOf { get; }

        public MBReadOnlyList<(AIBehaviorTuple, float)> AIBehaviorScores => _aiBehaviorScores;

        public PartyThinkParams(MobileParty mobileParty)
        {
            MobilePartyOf = mobileParty;
        }
    }

    public class GameModels
    {
        public MapDistanceModel MapDistanceModel { get; } = new MapDistanceModel();

        public PartyWageModel PartyWageModel { get; } = new PartyWageModel();

        public PartyFoodBuyingModel PartyFoodBuyingModel { get; } = new PartyFoodBuyingModel();

        public TroopSacrificeModel TroopSacrificeModel { get; } = new TroopSacrificeModel();

        public VolunteerModel VolunteerModel { get; } = new VolunteerModel();
    }

    public class MapDistanceModel
    {
        public float GetDistance(MobileParty fromParty, Settlement toSettlement) => fromParty.Position2D.Distance(toSettlement.Position2D);

        public float GetDistance(Settlement fromSettlement, Settlement toSettlement) => fromSettlement.Position2D.Distance(toSettlement.Position2D);
    }

    public class PartyWageModel
    {
        public int MaxWage => 10000;

        public int GetTroopWage(CharacterObject troop) => troop.IsHero ? 0 : 2 * troop.Tier;

        /// <summary>
        /// Ignores buyerHero and withoutItemCost and uses only the troop's tier, so a tier 3 troop
        /// costs 70 for anyone; in the game's model both arguments can change the cost.
        /// </summary>
        public int GetTroopRecruitmentCost(CharacterObject troop, Hero buyerHero, bool withoutItemCost = false) => 20 * troop.Tier + 10;
    }

    public class PartyFoodBuyingModel
    {
        /// <summary>The settlement's first food item in stock, with its price.</summary>
        public void FindItemToBuy(MobileParty mobileParty, Settlement settlement, out ItemRosterElement itemElement, out float itemElementsPrice)
        {
            itemElement = settlement.ItemRoster.FirstOrDefault(e => e.EquipmentElement.Item.IsFood && e.Amount > 0);
            itemElementsPrice = itemElement.EquipmentElement.Item?.Value ?? 0;
        }
    }

    public class TroopSacrificeModel
    {
        /// <summary>The troops lost to get away: a fifth of the enemy side's strength; -1 when nothing can be sacrificed.</summary>
        public int GetNumberOfTroopsSacrificedForTryingToGetAway(BattleSideEnum battleSide, MapEvent mapEvent)
        {
            if (mapEvent == null || MobileParty.MainParty.Party.NumberOfRegularMembers == 0)
            {
                return -1;
            }
            MapEventSide enemySide = battleSide == BattleSideEnum.Attacker ? mapEvent.DefenderSide : mapEvent.AttackerSide;
            return (int)Math.Ceiling(enemySide.Parties.Sum(p => p.Party.TotalStrength) / 5f);
        }
    }

    public class VolunteerModel
    {
        /// <summary>How many of a notable's volunteer slots a hero may recruit from: more with a better relation.</summary>
        public int MaximumIndexHeroCanRecruitFromHero(Hero buyerHero, Hero sellerHero, int useValueAsRelation = -101)
        {
            int relation = useValueAsRelation != -101 ? useValueAsRelation : CharacterRelationManager.GetHeroRelation(buyerHero, sellerHero);
            return Math.Max(0, Math.Min(6, 3 + relation / 10));
        }
    }
}
