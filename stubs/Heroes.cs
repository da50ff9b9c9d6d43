// Stand-in for the game (Mount & Blade II: Bannerlord): heroes, characters, clans, kingdoms and armies of
// TaleWorlds.CampaignSystem. Not the game itself: only the members the mod calls, each doing a small real
// version of its work, plus constructors that let a caller build a small world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public class CharacterObject : MBObjectBase
    {
        public static CharacterObject PlayerCharacter => Hero.MainHero?.CharacterObject;

        public TextObject Name { get; }

        public int Tier { get; }

        public Hero HeroObject { get; internal set; }

        public bool IsHero => HeroObject != null;

        public bool IsPlayerCharacter => this == PlayerCharacter;

        public CharacterObject(string stringId, string name, int tier = 1)
        {
            StringId = stringId;
            Name = new TextObject(name);
            Tier = tier;
        }
    }

    public class Hero : MBObjectBase
    {
        public enum CharacterStates
        {
            NotSpawned,
            Active,
            Released,
            Fugitive,
            Traveling,
            Prisoner,
            Dead
        }

        public static Hero MainHero => Campaign.Current.MainHero;

        public static Hero OneToOneConversationHero { get; set; }

        public TextObject Name { get; }

        public CharacterObject CharacterObject { get; }

        public Clan Clan { get; set; }

        public Clan CompanionOf { get; set; }

        public bool IsLord { get; set; }

        public bool IsPlayerCompanion => CompanionOf != null && CompanionOf == Clan.PlayerClan;

        public CharacterStates HeroState { get; private set; } = CharacterStates.Active;

        public bool IsActive => HeroState == CharacterStates.Active;

        public bool IsDead => HeroState == CharacterStates.Dead;

        public bool IsAlive => !IsDead;

        public bool IsPrisoner => HeroState == CharacterStates.Prisoner;

        public bool IsTraveling => HeroState == CharacterStates.Traveling;

        public bool HasMet { get; set; }

        public int Level { get; set; }

        public int Gold { get; set; }

        public MobileParty PartyBelongedTo { get; internal set; }

        public PartyBase PartyBelongedToAsPrisoner { get; internal set; }

        public Settlement StayingInSettlement { get; set; }

        public Settlement CurrentSettlement => PartyBelongedTo != null ? PartyBelongedTo.CurrentSettlement : StayingInSettlement;

        public Settlement HomeSettlement { get; set; }

        public Town GovernorOf { get; internal set; }

        public IFaction MapFaction => Clan?.MapFaction;

        public CharacterObject[] VolunteerTypes { get; } = new CharacterObject[6];

        public Hero(string stringId, string name, Clan clan, bool isLord = true)
        {
            StringId = stringId;
            Name = new TextObject(name);
            CharacterObject = new CharacterObject(stringId, name, 5) { HeroObject = this };
            Clan = clan;
            IsLord = isLord;
            Campaign.Current.Heroes.Add(this);
        }

        public void ChangeState(CharacterStates heroState) => HeroState = heroState;

        public override string ToString() => Name.ToString();
    }

    public class Clan : MBObjectBase, IFaction
    {
        public static Clan PlayerClan => Campaign.Current.PlayerClan;

        public TextObject Name { get; }

        public Kingdom Kingdom { get; set; }

        public IFaction MapFaction => (IFaction)Kingdom ?? this;

        public bool IsUnderMercenaryService { get; set; }

        /// <summary>
        /// This stub uses a fixed default of 3 that changes only when set; the game derives a
        /// clan's commander limit from its tier instead.
        /// </summary>
        public int CommanderLimit { get; set; } = 3;

        public IEnumerable<Hero> Heroes => Campaign.Current.Heroes.Where(h => h.Clan == this);

        public IEnumerable<Hero> Lords => Heroes.Where(h => h.IsLord);

        public IEnumerable<Hero> Companions => Campaign.Current.Heroes.Where(h => h.CompanionOf == this);

        public List<WarPartyComponent> WarPartyComponents => Campaign.Current.MobileParties
            .Where(p => p.IsActive && p.ActualClan == this && p.PartyComponent is WarPartyComponent)
            .Select(p => (WarPartyComponent)p.PartyComponent).ToList();

        public Clan(string stringId, string name, Kingdom kingdom = null)
        {
            StringId = stringId;
            Name = new TextObject(name);
            Kingdom = kingdom;
            Campaign.Current.Clans.Add(this);
        }

        public bool IsAtWarWith(IFaction other) => FactionManager.IsAtWarAgainstFaction(MapFaction, other);
    }

    public class Kingdom : MBObjectBase, IFaction
    {
        public static IEnumerable<Kingdom> All => Campaign.Current.Kingdoms;

        public TextObject Name { get; }

        public Kingdom(string stringId, string name)
        {
            StringId = stringId;
            Name = new TextObject(name);
            Campaign.Current.Kingdoms.Add(this);
        }

        public bool IsAtWarWith(IFaction other) => FactionManager.IsAtWarAgainstFaction(this, other);

        public void CreateArmy(Hero armyLeader, Settlement targetSettlement, Army.ArmyTypes selectedArmyType)
        {
            var army = new Army(this, armyLeader.PartyBelongedTo, selectedArmyType);
            army.Gather(targetSettlement);
            CampaignEvents.ArmyCreated.Invoke(army);
        }
    }

    public class Army
    {
        public enum ArmyDispersionReason
        {
            Unknown,
            DismissalRequestedWithInfluence,
            NotEnoughParty,
            KingdomChanged,
            CohesionDepleted,
            ObjectiveFinished,
            LeaderPartyRemoved
        }

        public enum ArmyTypes
        {
            Besieger,
            Raider,
            Defender,
            Patrolling
        }

        public enum AIBehaviorFlags
        {
            Unassigned,
            Gathering,
            WaitingForArmyMembers,
            TravellingToAssignment,
            Patrolling
        }

        internal readonly List<MobileParty> PartyList = new List<MobileParty>();

        public Kingdom Kingdom { get; set; }

        public MobileParty LeaderParty { get; }

        public ArmyTypes ArmyType { get; }

        public AIBehaviorFlags AIBehavior { get; set; }

        public Settlement AiBehaviorObject { get; private set; }

        public float Cohesion { get; set; } = 100f;

        public IEnumerable<MobileParty> Parties => PartyList;

        public int LeaderPartyAndAttachedPartiesCount => PartyList.Count;

        public TextObject Name => new TextObject(LeaderParty.LeaderHero?.Name + "'s Army");

        public Army(Kingdom kingdom, MobileParty leaderParty, ArmyTypes armyType)
        {
            Kingdom = kingdom;
            LeaderParty = leaderParty;
            ArmyType = armyType;
            leaderParty.Army = this;
        }

        public void Gather(Settlement targetSettlement) => AiBehaviorObject = targetSettlement;

        public void DisbandArmy(ArmyDispersionReason reason) => DisperseInternal(reason);

        /// <summary>Each party leaves the army, the leader's last.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DisperseInternal(ArmyDispersionReason reason = ArmyDispersionReason.Unknown)
        {
            // Here dispersing only unsets each party's Army and writes a console line. The game's
            // version also raises the army-dispersed campaign event, which this stub never fires.
            foreach (MobileParty party in PartyList.Where(p => p != LeaderParty).ToList())
            {
                party.Army = null;
            }
            LeaderParty.Army = null;
            Console.WriteLine("[army] " + Name + " dispersed: " + reason);
        }
    }
}
