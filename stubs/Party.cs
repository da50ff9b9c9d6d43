// Stand-in for the game (Mount & Blade II: Bannerlord): parties, their AI, components and rosters of
// TaleWorlds.CampaignSystem. Not the game itself: only the members the mod calls, each doing a small real
// version of its work (strength, food, weight and sight come from the rosters; the AI collects scores).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Map
{
    public interface IMapPoint
    {
        TextObject Name { get; }

        Vec2 Position2D { get; }
    }
}

namespace TaleWorlds.CampaignSystem.Party
{
    public enum AiBehavior
    {
        Hold,
        None,
        GoToSettlement,
        AssaultSettlement,
        RaidSettlement,
        BesiegeSettlement,
        EngageParty,
        JoinParty,
        GoAroundParty,
        GoToPoint,
        FleeToPoint,
        FleeToGate,
        FleeToParty,
        PatrolAroundPoint,
        EscortParty,
        DefendSettlement,
        DoOperation
    }

    public class PartyBase
    {
        public static PartyBase MainParty => MobileParty.MainParty?.Party;

        public MobileParty MobileParty { get; }

        public Settlement Settlement { get; }

        public PartyBase(MobileParty mobileParty)
        {
            MobileParty = mobileParty;
        }

        public PartyBase(Settlement settlement)
        {
            Settlement = settlement;
        }

        public TroopRoster MemberRoster => MobileParty?.MemberRoster ?? Settlement.Town?.GarrisonParty?.MemberRoster ?? new TroopRoster(null);

        public ItemRoster ItemRoster => MobileParty != null ? MobileParty.ItemRoster : Settlement.ItemRoster;

        public Hero LeaderHero => MobileParty?.LeaderHero;

        /// <summary>
        /// For a settlement, this takes the first hero listed in the owner clan, who need not be
        /// the clan's leader. The game gives the settlement's owner, its clan's leader.
        /// </summary>
        public Hero Owner => MobileParty != null ? MobileParty.Owner : Settlement.OwnerClan?.Heroes.FirstOrDefault();

        public IFaction MapFaction => MobileParty != null ? MobileParty.MapFaction : Settlement.MapFaction;

        public TextObject Name => MobileParty != null ? MobileParty.Name : Settlement.Name;

        public int NumberOfAllMembers => MemberRoster.TotalManCount;

        public int NumberOfRegularMembers => MemberRoster.TotalRegulars;

        /// <summary>Each healthy man counts for his tier.</summary>
        public float TotalStrength => MemberRoster.GetTroopRoster().Sum(e => (float)(e.Number - e.WoundedNumber) * e.Character.Tier);

        public BattleSideEnum Side => MapEventSide?.MissionSide ?? BattleSideEnum.None;

        internal MapEventSide MapEventSide { get; set; }

        /// <summary>A base, plus five for each level of the leader.</summary>
        public int PartySizeLimit
        {
            // A fixed formula here. The game asks the campaign's party size limit model, which
            // weighs more factors than the leader's level.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => 20 + 5 * (LeaderHero?.Level ?? 0);
        }
    }

    public class MobileParty : MBObjectBase, IMapPoint
    {
        private static int _nextId;
        private Army _army;
        private int _paymentLimit = -1;
        private TextObject _name;
        private Hero _namedFor;

        public static MobileParty MainParty => Campaign.Current.MainParty;

        public static IEnumerable<MobileParty> All => Campaign.Current.MobileParties.Where(p => p.IsActive);

        public PartyBase Party { get; }

        public MobilePartyAi Ai { get; }

        public PartyComponent PartyComponent { get; private set; }

        public TroopRoster MemberRoster { get; }

        public TroopRoster PrisonRoster { get; }

        public ItemRoster ItemRoster { get; } = new ItemRoster();

        public Clan ActualClan { get; set; }

        public IFaction MapFaction => ActualClan?.MapFaction;

        public Hero LeaderHero => PartyComponent?.Leader;

        public Hero Owner => PartyComponent?.PartyOwner;

        /// <summary>Stays the same object until the leader it names changes.</summary>
        public TextObject Name
        {
            get
            {
                if (_name == null || (LeaderHero != null && LeaderHero != _namedFor))
                {
                    _namedFor = LeaderHero ?? _namedFor;
                    _name = new TextObject(_namedFor != null ? _namedFor.Name + "'s Party" : StringId);
                }
                return _name;
            }
        }

        public bool IsActive { get; set; } = true;

        public bool IsCaravan { get; set; }

        public bool IsVillager { get; set; }

        public bool IsMilitia { get; set; }

        public bool IsGarrison { get; set; }

        public bool IsLordParty => PartyComponent is LordPartyComponent;

        public bool IsDisbanding { get; set; }

        public Vec2 Position2D { get; set; }

        public Settlement CurrentSettlement { get; internal set; }

        public Settlement TargetSettlement { get; set; }

        public Settlement ShortTermTargetSettlement { get; set; }

        public MobileParty TargetParty { get; set; }

        public MobileParty ShortTermTargetParty { get; set; }

        public AiBehavior DefaultBehavior { get; set; } = AiBehavior.Hold;

        public MapEvent MapEvent => Party.MapEventSide?.MapEvent;

        public MapEventSide MapEventSide
        {
            get => Party.MapEventSide;
            set => value.AddParty(Party);
        }

        public Army Army
        {
            get => _army;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_army == value)
                {
                    return;
                }
                if (_army != null)
                {
                    CampaignEvents.PartyRemovedFromArmyEvent.Invoke(this);
                    _army.PartyList.Remove(this);
                }
                _army = value;
                _army?.PartyList.Add(this);
            }
        }

        /// <summary>Sees farther with more men.</summary>
        public float SeeingRange => 10f + 0.05f * MemberRoster.TotalHealthyCount;

        /// <summary>A twentieth of food a day for each man and prisoner.</summary>
        public float FoodChange => -(MemberRoster.TotalManCount + PrisonRoster.TotalManCount) / 20f;

        public int TotalFoodAtInventory => ItemRoster.TotalFood;

        public float TotalWeightCarried => ItemRoster.Sum(e => e.Amount * e.EquipmentElement.Item.Weight);

        /// <summary>
        /// Grows only with the number of men, whereas the game takes capacity from its inventory
        /// capacity model.
        /// </summary>
        public int InventoryCapacity => 10 + 10 * MemberRoster.TotalManCount;

        public int PaymentLimit => _paymentLimit < 0 ? Campaign.Current.Models.PartyWageModel.MaxWage : _paymentLimit;

        public int TotalWage => MemberRoster.GetTroopRoster().Sum(e => e.Number * Campaign.Current.Models.PartyWageModel.GetTroopWage(e.Character));

        public int LimitedPartySize => Party.PartySizeLimit;

        public MobileParty(string stringId = null)
        {
            StringId = stringId ?? "party_" + ++_nextId;
            Party = new PartyBase(this);
            Ai = new MobilePartyAi(this);
            MemberRoster = new TroopRoster(this);
            PrisonRoster = new TroopRoster(null);
        }

        /// <summary>Makes a party with its component; initialize fills it before the game announces it.</summary>
        public static MobileParty CreateParty(string stringId, PartyComponent component, Action<MobileParty> initialize = null)
        {
            var party = new MobileParty(stringId);
            party.PartyComponent = component;
            component.MobileParty = party;
            party.ActualClan = component.PartyOwner?.Clan;
            Campaign.Current.MobileParties.Add(party);
            initialize?.Invoke(party);
            CampaignEvents.MobilePartyCreated.Invoke(party);
            return party;
        }

        public static LocatableSearchData<MobileParty> StartFindingLocatablesAroundPosition(Vec2 position, float radius) =>
            new LocatableSearchData<MobileParty> { Found = All.Where(p => p.Position2D.Distance(position) <= radius).ToList() };

        public static MobileParty FindNextLocatable(ref LocatableSearchData<MobileParty> data) => data.Index < data.Found.Count ? data.Found[data.Index++] : null;

        public int GetNumDaysForFoodToLast()
        {
            float change = FoodChange;
            return change >= 0 ? int.MinValue : (int)(TotalFoodAtInventory / -change);
        }

        public bool HasLimitedWage() => PaymentLimit != Campaign.Current.Models.PartyWageModel.MaxWage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetWagePaymentLimit(int newLimit) => _paymentLimit = newLimit;

        public void RemovePartyLeader() => PartyComponent?.ChangePartyLeader(null);

        public override string ToString() => Name.ToString();
    }

    /// <summary>A party's AI: each hour it collects the scores of the AI tick and follows the best one.</summary>
    public class MobilePartyAi
    {
        private readonly MobileParty _mobileParty;

        public MobilePartyAi(MobileParty mobileParty)
        {
            _mobileParty = mobileParty;
        }

        public void SetMoveEscortParty(MobileParty mobileParty) => SetMove(AiBehavior.EscortParty, null, mobileParty);

        public void SetMovePatrolAroundSettlement(Settlement settlement) => SetMove(AiBehavior.PatrolAroundPoint, settlement, null);

        public void SetMoveGoToSettlement(Settlement settlement) => SetMove(AiBehavior.GoToSettlement, settlement, null);

        public void SetMoveEngageParty(MobileParty party) => SetMove(AiBehavior.EngageParty, null, party);

        private void SetMove(AiBehavior behavior, Settlement settlement, MobileParty party)
        {
            _mobileParty.DefaultBehavior = behavior;
            _mobileParty.TargetSettlement = settlement;
            _mobileParty.ShortTermTargetSettlement = settlement;
            _mobileParty.TargetParty = party;
            _mobileParty.ShortTermTargetParty = party;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetBehaviors(out AiBehavior bestAiBehavior, out PartyBase behaviorParty, out Vec2 bestTargetPoint)
        {
            var thinkParams = new PartyThinkParams(_mobileParty);
            CampaignEventDispatcher.Instance.AiHourlyTick(_mobileParty, thinkParams);
            bestAiBehavior = _mobileParty.DefaultBehavior;
            IMapPoint target = (IMapPoint)_mobileParty.TargetSettlement ?? _mobileParty.TargetParty;
            if (thinkParams.AIBehaviorScores.Count > 0)
            {
                (AIBehaviorTuple, float) best = thinkParams.AIBehaviorScores.OrderByDescending(x => x.Item2).First();
                bestAiBehavior = best.Item1.AiBehavior;
                target = best.Item1.Party;
            }
            behaviorParty = (target as Settlement)?.Party ?? (target as MobileParty)?.Party;
            bestTargetPoint = target?.Position2D ?? _mobileParty.Position2D;
        }

        /// <summary>An hour of the party's AI: choose, then move five map units toward the target, entering a settlement reached.</summary>
        public void Tick()
        {
            if (_mobileParty.MapEvent != null || _mobileParty.Army != null && _mobileParty.Army.LeaderParty != _mobileParty)
            {
                return;
            }
            GetBehaviors(out AiBehavior behavior, out PartyBase target, out Vec2 point);
            SetMove(behavior, target?.Settlement, target?.MobileParty);
            if (target?.Settlement != null && _mobileParty.CurrentSettlement == target.Settlement)
            {
                return;
            }
            if (_mobileParty.CurrentSettlement != null && target != null)
            {
                LeaveSettlementAction.ApplyForParty(_mobileParty);
            }
            // Steps a fixed five units per tick in a straight line. The game moves parties at a
            // speed given by its speed model.
            float distance = _mobileParty.Position2D.Distance(point);
            if (distance <= 5f)
            {
                _mobileParty.Position2D = point;
                if (target?.Settlement != null && behavior != AiBehavior.PatrolAroundPoint)
                {
                    EnterSettlementAction.ApplyForParty(_mobileParty, target.Settlement);
                }
            }
            else
            {
                Vec2 from = _mobileParty.Position2D;
                _mobileParty.Position2D = new Vec2(from.x + (point.x - from.x) * 5f / distance, from.y + (point.y - from.y) * 5f / distance);
            }
        }
    }

    public class PartyComponent
    {
        public MobileParty MobileParty { get; internal set; }

        public Hero PartyOwner { get; protected set; }

        public Hero Leader { get; private set; }

        protected PartyComponent(Hero owner, Hero leader)
        {
            PartyOwner = owner;
            Leader = leader;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ChangePartyLeader(Hero newLeader) => Leader = newLeader;
    }

    public class WarPartyComponent : PartyComponent
    {
        public PartyBase Party => MobileParty.Party;

        protected WarPartyComponent(Hero owner, Hero leader) : base(owner, leader)
        {
        }
    }

    /// <summary>A party of the game's other kinds (caravans, villagers, militia, garrisons, bandits): no leader.</summary>
    public class PlainPartyComponent : PartyComponent
    {
        public PlainPartyComponent(Hero owner = null) : base(owner, null)
        {
        }
    }
}

namespace TaleWorlds.CampaignSystem.Party.PartyComponents
{
    public class LordPartyComponent : WarPartyComponent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LordPartyComponent(Hero owner, Hero leader) : base(owner, leader)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ChangePartyLeader(Hero newLeader) => base.ChangePartyLeader(newLeader);

        /// <summary>A lord's party at a position (inside the spawn settlement when given), led by its leader.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MobileParty CreateLordParty(string stringId, Hero hero, Vec2 position, float spawnRadius, Settlement spawnSettlement, Hero partyLeader)
        {
            // spawnRadius is never used, so the party starts exactly at the given position, or at
            // the spawn settlement. The game places it at a random point within that radius.
            return MobileParty.CreateParty(stringId, new LordPartyComponent(hero, partyLeader), party =>
            {
                party.ActualClan = hero.Clan;
                party.Position2D = position;
                if (partyLeader != null)
                {
                    partyLeader.StayingInSettlement = null;
                    party.MemberRoster.AddToCounts(partyLeader.CharacterObject, 1);
                }
                if (spawnSettlement != null)
                {
                    party.Position2D = spawnSettlement.Position2D;
                    party.CurrentSettlement = spawnSettlement;
                    spawnSettlement.PartyList.Add(party);
                }
            });
        }
    }
}

namespace TaleWorlds.CampaignSystem.Roster
{
    public struct TroopRosterElement
    {
        public CharacterObject Character { get; }

        public int Number { get; internal set; }

        public int WoundedNumber { get; internal set; }

        public TroopRosterElement(CharacterObject character, int number, int woundedNumber)
        {
            Character = character;
            Number = number;
            WoundedNumber = woundedNumber;
        }
    }

    public class TroopRoster
    {
        private readonly MobileParty _ownerParty;
        private readonly List<TroopRosterElement> _elements = new List<TroopRosterElement>();

        public TroopRoster(MobileParty ownerParty)
        {
            _ownerParty = ownerParty;
        }

        /// <summary>A copy of the roster's elements.</summary>
        public MBList<TroopRosterElement> GetTroopRoster() => new MBList<TroopRosterElement>(_elements);

        public int TotalManCount => _elements.Sum(e => e.Number);

        public int TotalWounded => _elements.Sum(e => e.WoundedNumber);

        public int TotalHealthyCount => TotalManCount - TotalWounded;

        public int TotalRegulars => _elements.Where(e => !e.Character.IsHero).Sum(e => e.Number);

        /// <summary>Adds (or, negative, removes) men of a kind; a hero joining or leaving a party's members follows.</summary>
        public void AddToCounts(CharacterObject character, int count, bool insertAtFront = false, int woundedCount = 0)
        {
            int index = _elements.FindIndex(e => e.Character == character);
            TroopRosterElement element = index >= 0 ? _elements[index] : new TroopRosterElement(character, 0, 0);
            element.Number += count;
            element.WoundedNumber = Math.Max(0, Math.Min(element.Number, element.WoundedNumber + woundedCount));
            if (index >= 0 && element.Number <= 0) _elements.RemoveAt(index);
            else if (index >= 0) _elements[index] = element;
            else if (element.Number > 0) _elements.Insert(insertAtFront ? 0 : _elements.Count, element);
            if (character.IsHero && _ownerParty != null)
            {
                character.HeroObject.PartyBelongedTo = element.Number > 0 ? _ownerParty : null;
            }
        }
    }

    public class ItemRoster : IEnumerable<ItemRosterElement>
    {
        private ItemRosterElement[] _data = new ItemRosterElement[4];
        private int _count;

        public int Count => _count;

        public int TotalFood => this.Where(e => e.EquipmentElement.Item.IsFood).Sum(e => e.Amount);

        public void AddToCounts(ItemObject item, int number) => AddToCounts(new EquipmentElement(item), number);

        /// <summary>Adds (or, negative, removes) items in place; an element that reaches zero goes.</summary>
        public void AddToCounts(EquipmentElement rosterElement, int number)
        {
            int index = Array.FindIndex(_data, 0, _count, e => e.EquipmentElement.Item == rosterElement.Item);
            if (index < 0)
            {
                if (number <= 0) return;
                if (_count == _data.Length) Array.Resize(ref _data, _count * 2);
                index = _count++;
                _data[index] = new ItemRosterElement(rosterElement.Item, 0);
            }
            _data[index].Amount += number;
            if (_data[index].Amount <= 0)
            {
                Array.Copy(_data, index + 1, _data, index, _count - index - 1);
                _data[--_count] = default;
            }
        }

        public IEnumerator<ItemRosterElement> GetEnumerator() => _data.Take(_count).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
