/*
 * Checks the mod's fixes to campaign rules in a TestWorld. They cover troop exchange with a
 * garrison on entering a settlement, release of listed heroes on capture, when surrender is
 * offered and which parties defend a besieged town. They also cover how a village picks its
 * trade-bound town, when an ally's thanks are shown and recruiting at the wage limit. xUnit builds
 * a new class instance per test, so every test gets a fresh world in _w. Settings and parties are
 * arranged before _w.Start(), and the action under test runs after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PartyAiOverhaulAndCommands.Behaviors;
using SandBox.CampaignBehaviors;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using Xunit;

namespace PartyAIOverhaulCommands.Tests;

public class GameFixTests
{
    readonly TestWorld _w = new TestWorld();

    /// <summary>
    /// Makes a party whose PlainPartyComponent is owned by a new hero of the clan; set, when given,
    /// adjusts the party while it is created.
    /// </summary>
    MobileParty Plain(Clan clan, Action<MobileParty> set = null) => MobileParty.CreateParty(null, new PlainPartyComponent(new Hero("o", "O", clan, false)), set);

    /// <summary>
    /// Each read creates a new clan in a new kingdom, and no war is declared on it.
    /// </summary>
    Clan Neutral => new Clan("n", "N", new Kingdom("k", "K"));

    (int, int) Enter(MobileParty party, Settlement s)
    {
        EnterSettlementAction.ApplyForParty(party, s);
        return (party.MemberRoster.TotalRegulars, s.Town.GarrisonParty.MemberRoster.TotalRegulars);
    }

    [Fact]
    public void NoGarrisonPartyKeepsPlayerClanRosters()
    {
        Config.Value.NoGarrisonParty = true;
        _w.Town.Town.GarrisonParty = Plain(_w.PlayerClan);
        _w.Start();
        // With NoGarrisonParty on, a player-clan lord entering the player's town keeps all 10
        // troops and the garrison gains none.
        Assert.Equal((10, 0), Enter(_w.Party(_w.Lord("Beren"), default, 10), _w.Town));
    }

    [Fact]
    public void GarrisonExchangeForOtherClanOrWithoutConfig()
    {
        var castle = new Settlement("castle", "Castle", Settlement.Kind.Castle, _w.EnemyClan, default);
        castle.Town.GarrisonParty = Plain(_w.EnemyClan);
        _w.Town.Town.GarrisonParty = Plain(_w.PlayerClan);
        Config.Value.NoGarrisonParty = true;
        _w.Start();
        // An enemy lord entering his clan's castle still exchanges troops, splitting 10 into 5 and
        // 5, and so does a player-clan lord once the option is off.
        Assert.Equal((5, 5), Enter(_w.Party(_w.Lord("Foe", _w.EnemyClan), default, 10), castle));
        Config.Value.NoGarrisonParty = false;
        Assert.Equal((5, 5), Enter(_w.Party(_w.Lord("Beren"), default, 10), _w.Town));
    }

    [Fact]
    public void ListedHeroReleasedBeforeEarlierListener()
    {
        Hero prisoner = _w.Lord("Caradog", _w.EnemyClan);
        bool? seenAsPrisoner = null;
        // This listener is registered before Start, so it is earlier than the mod's handler; it
        // still sees the hero as free, because the release already happened.
        CampaignEvents.HeroPrisonerTaken.AddNonSerializedListener(this, (p, h) => seenAsPrisoner = h.IsPrisoner);
        _w.Start();
        PAO_DontTakeHeroesPrisoner.Instance.AddReleaseHero(prisoner);
        TakePrisonerAction.Apply(_w.Party(_w.Lord("Beren"), default, 10).Party, prisoner);
        Assert.False(prisoner.IsPrisoner);
        Assert.False(seenAsPrisoner);
        // The message starts with the capturing lord's name and then the released hero's.
        Assert.Contains(InformationManager.Messages, m => m.Information.StartsWith("Beren released Caradog"));
    }

    [Fact]
    public void UnlistedOrLeaderlessCaptureKeepsPrisoner()
    {
        Hero prisoner = _w.Lord("Caradog", _w.EnemyClan);
        _w.Start();
        PAO_DontTakeHeroesPrisoner.Instance.AddReleaseHero(prisoner);
        TakePrisonerAction.Apply(Plain(_w.PlayerClan).Party, prisoner); // no leader
        Assert.True(prisoner.IsPrisoner);
        EndCaptivityAction.ApplyByReleasedAfterBattle(prisoner);
        // After the hero is freed, capture by the main party, which has a leader, releases him and
        // takes him off the list.
        TakePrisonerAction.Apply(_w.MainParty.Party, prisoner);
        Assert.False(prisoner.IsPrisoner);
        TakePrisonerAction.Apply(_w.MainParty.Party, prisoner); // no longer in the list
        Assert.True(prisoner.IsPrisoner);
    }

    bool Surrender(int enemyTroops) // sacrifice: (enemy troops + leader tier 5) / 5
    {
        MobileParty enemy = _w.Party(_w.Lord("Foe", _w.EnemyClan), default, enemyTroops);
        StartBattleAction.Apply(enemy.Party, _w.MainParty.Party);
        EncounterManager.StartPartyEncounter(enemy.Party, _w.MainParty.Party);
        // Answers for the encounter that was just started between the new enemy party and the main
        // party.
        return _w.Campaign.GetCampaignBehavior<EncounterGameMenuBehavior>().IsSurrenderOffered(null);
    }

    [Fact]
    public void SurrenderOfferedWhenSacrificeExceedsRegulars()
    {
        _w.Start();
        // 60 enemy troops give (60 + 5) / 5 = 13, which exceeds the main party's 10 regulars, so
        // surrender is offered.
        Assert.True(Surrender(60));
    }

    [Fact]
    public void SurrenderBranches()
    {
        _w.Start();
        Assert.False(Surrender(30)); // 7 <= 10 regulars: the game's own answer
        // Removing the main party's 10 troops leaves it with no regulars.
        _w.MainParty.MemberRoster.AddToCounts(TestWorld.Troop, -10);
        Assert.True(Surrender(1)); // no regulars: the sacrifice is -1
    }

    List<PartyBase> Defenders(MapEvent.BattleTypes type = MapEvent.BattleTypes.Siege) => _w.Town.Town.GetDefenderParties(type).ToList();

    void Besiege()
    {
        // War is declared before Start so that the besieging enemy lord is a foe when defenders
        // are chosen.
        _w.Town.SiegeEvent = new SiegeEvent(_w.Party(_w.Lord("Foe", _w.EnemyClan), default, 20));
        FactionManager.DeclareWar(_w.Kingdom, _w.EnemyKingdom);
        _w.Start();
    }

    [Fact]
    public void TownDefendersAtWarWithBesieger()
    {
        MobileParty lord = _w.Party(_w.Lord("Beren"), default, 10, _w.Town);
        _w.Party(_w.Lord("Guest", Neutral), default, 10, _w.Town);
        Besiege();
        // The town's own party and the player-clan lord defend, in that order; the guest from a
        // kingdom not at war with the besieger is left out.
        Assert.Equal(new[] { _w.Town.Party, lord.Party }, Defenders());
    }

    [Fact]
    public void TownDefenderBranches()
    {
        Besiege();
        // Villagers, caravans and inactive parties that enter are all left out, so only the town's
        // party remains.
        foreach (Action<MobileParty> kind in new Action<MobileParty>[] { p => p.IsVillager = true, p => p.IsCaravan = true, p => p.IsActive = false })
            EnterSettlementAction.ApplyForParty(Plain(_w.PlayerClan, kind), _w.Town);
        Assert.Single(Defenders());
        MobileParty militia = Plain(_w.PlayerClan, p => p.IsMilitia = true);
        EnterSettlementAction.ApplyForParty(militia, _w.Town);
        // Militia defends in a siege but not in a sally-out, and not at all once the town is
        // rebellious.
        Assert.Contains(militia.Party, Defenders());
        Assert.DoesNotContain(militia.Party, Defenders(MapEvent.BattleTypes.SallyOut));
        _w.Town.Town.InRebelliousState = true;
        Assert.DoesNotContain(militia.Party, Defenders());
    }

    Settlement Place(Settlement.Kind kind, Clan clan, float x) => new Settlement("s" + x, "S" + x, kind, clan, new Vec2(x, 0));

    [Fact]
    public void VillageWithoutTradeBoundGetsNearbyNeutralTown()
    {
        // The neutral town lies 50 units from the village, and it becomes the village's trade
        // bound.
        Settlement neutral = Place(Settlement.Kind.Town, Neutral, 250);
        Settlement village = Place(Settlement.Kind.Village, _w.PlayerClan, 200);
        _w.Start();
        Assert.Equal(neutral, village.Village.TradeBound);
    }

    [Fact]
    public void TradeBoundFallsBackToFirstSettlement()
    {
        FactionManager.DeclareWar(_w.Kingdom, _w.EnemyKingdom);
        // The enemy town lies 50 units away but is at war, and the neutral town lies 450 away, so
        // the village is bound to the world's own town.
        Place(Settlement.Kind.Town, _w.EnemyClan, -250);
        Place(Settlement.Kind.Town, Neutral, 250);
        Settlement village = Place(Settlement.Kind.Village, _w.PlayerClan, -200);
        _w.Start();
        Assert.Equal(_w.Town, village.Village.TradeBound);
    }

    // Wins a battle beside an ally; as it ends (the player's map event still known) each hero is asked for thanks.
    List<bool> AllyThanks(params Hero[] heroes)
    {
        var shown = new List<bool>();
        StartBattleAction.Apply(_w.MainParty.Party, _w.Party(_w.Lord("Foe", _w.EnemyClan), default, 5).Party);
        // The ally joins the battle by taking the main party's side.
        _w.Party(_w.Lord("Ally"), default, 20).MapEventSide = _w.MainParty.MapEventSide;
        // Each hero in turn is set as the conversation partner and adds one entry, in the order
        // given.
        CampaignEvents.MapEventEnded.AddNonSerializedListener(this, e => shown.AddRange(heroes.Select(h =>
        {
            Hero.OneToOneConversationHero = h;
            return _w.Campaign.GetCampaignBehavior<LordConversationsCampaignBehavior>().IsAllyThanksShown();
        })));
        _w.Campaign.RunHours(1);
        return shown;
    }

    /// <summary>
    /// A companion of the player clan who has met the player; clan is its own clan, which can
    /// differ from the one it serves.
    /// </summary>
    Hero Companion(Clan clan) => new Hero("ira", "Ira", clan, false) { CompanionOf = _w.PlayerClan, HasMet = true };

    [Fact]
    public void CompanionThanksAfterWonBattleWithAlly()
    {
        _w.Start();
        Assert.Equal(new[] { true }, AllyThanks(Companion(_w.PlayerClan)));
        // The has-met variant of the ally thanks greeting is chosen.
        Assert.StartsWith("ally_thanks_after_helping_in_battle_has_met.", MBTextManager.Variables["GREETING_SENTENCE"].ToString());
    }

    [Fact]
    public void NoThanksFromAtWarOrNonCompanionHero()
    {
        FactionManager.DeclareWar(_w.Kingdom, _w.EnemyKingdom);
        _w.Start();
        // A companion whose clan is at war and a player-clan lord who is no companion both get no
        // thanks.
        Assert.Equal(new[] { false, false }, AllyThanks(Companion(_w.EnemyClan), new Hero("lord", "Lord", _w.PlayerClan) { HasMet = true }));
    }

    (int, int, bool) Recruit()
    {
        Hero leader = _w.Lord("Beren").With(h => { h.Level = 20; h.Gold = 1000; });
        MobileParty party = _w.Party(leader, default, 0);
        party.MemberRoster.AddToCounts(new CharacterObject("elite", "Elite", 2500), 2); // wages 2 * 2 * 2500: the limit
        Hero notable = new Hero("notable", "Notable", _w.PlayerClan, false);
        notable.VolunteerTypes[0] = TestWorld.Troop;
        _w.Town.Notables.Add(notable);
        CharacterRelationManager.SetHeroRelation(leader, notable, 30); // all six slots open
        _w.Start();
        EnterSettlementAction.ApplyForParty(party, _w.Town);
        // Returns the regulars, the leader's gold and whether the notable's first volunteer slot
        // was emptied.
        return (party.MemberRoster.TotalRegulars, leader.Gold, notable.VolunteerTypes[0] == null);
    }

    [Fact]
    public void UnlimitedWageFixRecruitsAtLimit()
    {
        Config.Value.PartyUnlimitedWageFix = true;
        // With the fix, the party at its limit still takes the one volunteer: 2 regulars become 3
        // and gold drops from 1000 to 970, a cost of 30.
        Assert.Equal((3, 970, true), Recruit());

        // A garrison at its wage limit has no leader whose gold pays: it recruits nothing.
        Hero notable = _w.Town.Notables[0].With(n => n.VolunteerTypes[0] = TestWorld.Troop);
        MobileParty garrison = Plain(_w.PlayerClan, p => { p.IsGarrison = true; p.MemberRoster.AddToCounts(new CharacterObject("elite", "Elite", 2500), 2); });
        // The relation is set with the garrison's owner hero.
        CharacterRelationManager.SetHeroRelation(garrison.Party.Owner, notable, 30);
        _w.Campaign.GetCampaignBehavior<RecruitmentCampaignBehavior>().RecruitVolunteersFromNotable(garrison, _w.Town);
        Assert.Equal(2, garrison.MemberRoster.TotalRegulars);
    }

    [Fact]
    public void NoRecruitAtLimitWithoutFix() => Assert.Equal((2, 1000, false), Recruit());
}
