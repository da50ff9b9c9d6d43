// Stand-in for the game (Mount & Blade II: Bannerlord): settlements, sieges and battles (map events) of
// TaleWorlds.CampaignSystem. Not the game itself: only the members the mod calls, each doing a small real
// version of its work, plus constructors that let a caller build a small world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Settlements
{
    public class Settlement : MBObjectBase, IMapPoint
    {
        internal readonly List<MobileParty> PartyList = new List<MobileParty>();

        public static IEnumerable<Settlement> All => Campaign.Current.SettlementList;

        public TextObject Name { get; }

        public Vec2 Position2D { get; }

        /// <summary>
        /// Here the gate is simply the settlement's own position, whereas in the game a town or
        /// castle has a gate point of its own.
        /// </summary>
        public Vec2 GatePosition => Position2D;

        public PartyBase Party { get; }

        public Clan OwnerClan { get; set; }

        public IFaction MapFaction => OwnerClan?.MapFaction;

        public Town Town { get; }

        public Village Village { get; }

        public bool IsTown => Town != null && !Town.IsCastle;

        public bool IsCastle => Town != null && Town.IsCastle;

        public bool IsVillage => Village != null;

        public bool IsHideout { get; }

        public bool IsVisible { get; set; } = true;

        public bool IsRaided { get; set; }

        public bool IsUnderRaid { get; set; }

        public SiegeEvent SiegeEvent { get; set; }

        public bool IsUnderSiege => SiegeEvent != null;

        public MobileParty LastAttackerParty { get; set; }

        public ItemRoster ItemRoster { get; } = new ItemRoster();

        public IEnumerable<MobileParty> Parties => PartyList;

        public List<Hero> Notables { get; } = new List<Hero>();

        public enum Kind
        {
            Town,
            Castle,
            Village,
            Hideout
        }

        public Settlement(string stringId, string name, Kind kind, Clan ownerClan, Vec2 position)
        {
            StringId = stringId;
            Name = new TextObject(name);
            OwnerClan = ownerClan;
            Position2D = position;
            Party = new PartyBase(this);
            if (kind == Kind.Town || kind == Kind.Castle) Town = new Town(this, kind == Kind.Castle);
            if (kind == Kind.Village) Village = new Village(this);
            IsHideout = kind == Kind.Hideout;
            Campaign.Current.SettlementList.Add(this);
        }

        public static LocatableSearchData<Settlement> StartFindingLocatablesAroundPosition(Vec2 position, float radius) =>
            new LocatableSearchData<Settlement> { Found = All.Where(s => s.Position2D.Distance(position) <= radius).ToList() };

        public static Settlement FindNextLocatable(ref LocatableSearchData<Settlement> data) => data.Index < data.Found.Count ? data.Found[data.Index++] : null;

        public override string ToString() => Name.ToString();
    }

    public class SettlementComponent
    {
        public Settlement Settlement { get; }

        public int Gold { get; set; }

        protected SettlementComponent(Settlement settlement)
        {
            Settlement = settlement;
        }
    }

    public class Town : SettlementComponent
    {
        public bool IsCastle { get; }

        public bool InRebelliousState { get; set; }

        public Hero Governor { get; internal set; }

        public MobileParty GarrisonParty { get; set; }

        public IFaction MapFaction => Settlement.MapFaction;

        public Town(Settlement settlement, bool isCastle) : base(settlement)
        {
            IsCastle = isCastle;
        }

        /// <summary>The settlement's own party, then every party inside.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<PartyBase> GetDefenderParties(MapEvent.BattleTypes battleType)
        {
            yield return Settlement.Party;
            foreach (MobileParty party in Settlement.Parties)
            {
                yield return party.Party;
            }
        }
    }

    public class Village : SettlementComponent
    {
        public Settlement TradeBound { get; private set; }

        public Village(Settlement settlement) : base(settlement)
        {
        }
    }
}

namespace TaleWorlds.CampaignSystem.Siege
{
    public class BesiegerCamp
    {
        public MobileParty BesiegerParty { get; set; }
    }

    public class SiegeEvent
    {
        public BesiegerCamp BesiegerCamp { get; } = new BesiegerCamp();

        public SiegeEvent(MobileParty besiegerParty)
        {
            BesiegerCamp.BesiegerParty = besiegerParty;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Settlements.Locations
{
    public class LocationComplex
    {
        public static LocationComplex Current { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.MapEvents
{
    public class MapEventParty
    {
        public PartyBase Party { get; }

        public MapEventParty(PartyBase party)
        {
            Party = party;
        }
    }

    public class MapEventSide
    {
        public MapEvent MapEvent { get; }

        public BattleSideEnum MissionSide { get; }

        public MBList<MapEventParty> Parties { get; } = new MBList<MapEventParty>();

        public MapEventSide(MapEvent mapEvent, BattleSideEnum missionSide)
        {
            MapEvent = mapEvent;
            MissionSide = missionSide;
        }

        public void AddParty(PartyBase party)
        {
            Parties.Add(new MapEventParty(party));
            party.MapEventSide = this;
        }
    }

    /// <summary>A battle between two sides; the stronger side wins when it ends, and the loser's parties are dispersed.</summary>
    public class MapEvent
    {
        public enum BattleTypes
        {
            None,
            FieldBattle,
            Raid,
            Siege,
            Hideout,
            SallyOut
        }

        public static MapEvent PlayerMapEvent => MobileParty.MainParty?.MapEvent;

        public MapEventSide AttackerSide { get; }

        public MapEventSide DefenderSide { get; }

        public Settlements.Settlement MapEventSettlement { get; }

        public BattleSideEnum WinningSide { get; private set; } = BattleSideEnum.None;

        public IEnumerable<PartyBase> InvolvedParties => AttackerSide.Parties.Concat(DefenderSide.Parties).Select(p => p.Party);

        public MapEvent(PartyBase attackerParty, PartyBase defenderParty)
        {
            AttackerSide = new MapEventSide(this, BattleSideEnum.Attacker);
            DefenderSide = new MapEventSide(this, BattleSideEnum.Defender);
            AttackerSide.AddParty(attackerParty);
            DefenderSide.AddParty(defenderParty);
            MapEventSettlement = attackerParty.MobileParty?.CurrentSettlement ?? defenderParty.MobileParty?.CurrentSettlement;
            Campaign.Current.MapEventManager.MapEvents.Add(this);
        }

        public void FinishBattle()
        {
            // The winner is chosen only by comparing summed party strengths, and a tie goes to the
            // defender (300 against 300 gives Defender). The game decides battles by simulating or
            // fighting them.
            float attack = AttackerSide.Parties.Sum(p => p.Party.TotalStrength);
            float defence = DefenderSide.Parties.Sum(p => p.Party.TotalStrength);
            WinningSide = attack > defence ? BattleSideEnum.Attacker : BattleSideEnum.Defender;
            Campaign.Current.MapEventManager.MapEvents.Remove(this);
            CampaignEvents.MapEventEnded.Invoke(this);
            foreach (PartyBase party in InvolvedParties.ToList())
            {
                // Losing parties other than the player's are just made inactive and taken off
                // their settlement's list. No casualties, prisoners or loot are handled here,
                // unlike the game.
                if (party.MapEventSide.MissionSide != WinningSide && party.MobileParty != null && party.MobileParty != MobileParty.MainParty)
                {
                    party.MobileParty.CurrentSettlement?.PartyList.Remove(party.MobileParty);
                    party.MobileParty.IsActive = false;
                }
                party.MapEventSide = null;
            }
        }
    }

    public class MapEventManager
    {
        public List<MapEvent> MapEvents { get; } = new List<MapEvent>();

        public List<MapEvent> GetMapEventsBetweenFactions(IFaction faction1, IFaction faction2) => MapEvents.Where(e =>
            e.AttackerSide.Parties.Any(p => p.Party.MapFaction == faction1) && e.DefenderSide.Parties.Any(p => p.Party.MapFaction == faction2) ||
            e.AttackerSide.Parties.Any(p => p.Party.MapFaction == faction2) && e.DefenderSide.Parties.Any(p => p.Party.MapFaction == faction1)).ToList();
    }
}
