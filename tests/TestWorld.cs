/*
 * Builds a small campaign for each test: two kingdoms with one clan each, a player hero whose home
 * is a town at the origin, and the main party placed there. The module is loaded once and kept in
 * a static field, and Config.Value is replaced for each test. That shared state is why tests in
 * the assembly run one at a time.
 */
using System;
using System.IO;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PartyAIOverhaulCommands.Tests
{
    /// <summary>Plays the game's part for a test: the module loaded once, a new small campaign for each test.</summary>
    public class TestWorld
    {
        private static Module _module;

        public Campaign Campaign { get; }
        public Kingdom Kingdom { get; }
        public Kingdom EnemyKingdom { get; }
        public Clan PlayerClan { get; }
        public Clan EnemyClan { get; }
        public Hero MainHero { get; }
        public MobileParty MainParty { get; }
        public Settlement Town { get; }

        public TestWorld()
        {
            // The module is loaded on first use from SubModule.xml beside the test binaries and
            // then shared by every later world.
            _module ??= Module.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SubModule.xml"));
            Config.Value = new Config();
            Campaign = new Campaign();
            Kingdom = new Kingdom("vlandia", "Vlandia");
            EnemyKingdom = new Kingdom("battania", "Battania");
            PlayerClan = new Clan("player_clan", "Player Clan", Kingdom);
            EnemyClan = new Clan("enemy_clan", "Enemy Clan", EnemyKingdom);
            Campaign.PlayerClan = PlayerClan;
            MainHero = new Hero("main_hero", "Main Hero", PlayerClan);
            Campaign.MainHero = MainHero;
            Town = new Settlement("town", "Pravend", Settlement.Kind.Town, PlayerClan, new Vec2(0, 0));
            MainHero.HomeSettlement = Town;
            MainParty = Party(MainHero, new Vec2(0, 0), 10);
            Campaign.MainParty = MainParty;
        }

        public void Start() => _module.StartCampaign(Campaign);

        public static CharacterObject Troop { get; } = new CharacterObject("troop", "Recruit", 1);

        /// <summary>
        /// The hero's id is the lower-cased name, and the hero joins the player clan unless a clan
        /// is given.
        /// </summary>
        public Hero Lord(string name, Clan clan = null) => new Hero(name.ToLower(), name, clan ?? PlayerClan);

        /// <summary>A lord party led by the hero, with troops, at a position.</summary>
        public MobileParty Party(Hero leader, Vec2 position, int troops, Settlement inside = null) =>
            LordPartyComponent.CreateLordParty(null, leader, position, 0f, inside, leader).With(p => p.MemberRoster.AddToCounts(Troop, troops));
    }

    public static class TestExtensions
    {
        /// <summary>
        /// Runs the action on the value and returns that same value, so setup can be chained inside
        /// a single expression.
        /// </summary>
        public static T With<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }
    }
}
