/*
 * Builds a small campaign by hand, starts the module on it and lets three days pass, printing
 * after each day what two of the parties are doing. The setup has two warring kingdoms, a looter
 * clan at war with the player's kingdom, a town, a village holding grain, a hideout and four lord
 * parties. Each lord party is made by Party, which fills, loads and places the party inside one
 * creation callback. The main party exists before StartCampaign is called; the other clan parties
 * are created after it.
 */
using System;
using System.IO;
using PartyAIOverhaulCommands;
using PartyAIOverhaulCommands.src.Behaviours;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace Example
{
    /// <summary>Plays the game's part: loads the module, starts a small campaign, lets a few days pass.</summary>
    public static class Program
    {
        public static void Main()
        {
            // The path is built from the executable's base directory, so SubModule.xml is found
            // whatever the current working directory is.
            Module module = Module.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SubModule.xml"));
            var campaign = new Campaign();
            var troop = new CharacterObject("recruit", "Recruit", 1);
            var looter = new CharacterObject("looter", "Looter", 1);

            var vlandia = new Kingdom("vlandia", "Vlandia");
            var battania = new Kingdom("battania", "Battania");
            var playerClan = new Clan("dey_meroc", "dey Meroc", vlandia);
            var enemyClan = new Clan("fen_derngil", "fen Derngil", battania);
            var bandits = new Clan("looters", "Looters");
            campaign.PlayerClan = playerClan;
            FactionManager.DeclareWar(vlandia, battania);
            FactionManager.DeclareWar(vlandia, bandits);

            var pravend = new Settlement("pravend", "Pravend", Settlement.Kind.Town, playerClan, new Vec2(0, 0));
            var village = new Settlement("ruluns", "Ruluns", Settlement.Kind.Village, playerClan, new Vec2(12, 0));
            village.ItemRoster.AddToCounts(DefaultItems.Grain, 200);
            var hideout = new Settlement("hideout", "Looter Hideout", Settlement.Kind.Hideout, bandits, new Vec2(20, 10));

            var mainHero = new Hero("aldric", "Aldric", playerClan) { HomeSettlement = pravend, Gold = 5000 };
            campaign.MainHero = mainHero;
            campaign.MainParty = Party(mainHero, new Vec2(0, 0), null, troop, 40);

            module.StartCampaign(campaign);

            // A clan party near the hideout: the looters inside are weaker.
            var beren = new Hero("beren", "Beren", playerClan) { Gold = 3000 };
            // Beren starts at (20, 18), straight north of the hideout at (20, 10), so the two are
            // 8 apart: the square root of 0² + 8².
            MobileParty berenParty = Party(beren, new Vec2(20, 18), null, troop, 30);
            berenParty.ItemRoster.AddToCounts(DefaultItems.Grain, 30);
            // The clan, the 8 looters and the entry into the hideout are all set inside the
            // creation callback, so the party is complete before it appears in the hideout.
            MobileParty.CreateParty("looters_1", new PlainPartyComponent(), p =>
            {
                p.ActualClan = bandits;
                p.MemberRoster.AddToCounts(looter, 8);
                EnterSettlementAction.ApplyForParty(p, hideout);
            });

            // A clan party without food, near the village; an enemy lord slipped into its ranks.
            var cerwyn = new Hero("cerwyn", "Cerwyn", playerClan) { Gold = 2000 };
            // Cerwyn starts 2 from Pravend at (0, 0) and 10 from Ruluns at (12, 0); unlike Beren,
            // his party is given no grain.
            MobileParty cerwynParty = Party(cerwyn, new Vec2(2, 0), null, troop, 25);
            var enemyLord = new Hero("caladog", "Caladog", enemyClan);
            // Caladog belongs to the Battanian clan, at war with Vlandia, yet he is added as an
            // ordinary member of a Vlandian clan party.
            cerwynParty.MemberRoster.AddToCounts(enemyLord.CharacterObject, 1);

            // A new clan party carrying far too much grain.
            var derthert = new Hero("derthert", "Derthert", playerClan);
            MobileParty derthertParty = Party(derthert, new Vec2(0, 0), pravend, troop, 5, p => p.ItemRoster.AddToCounts(DefaultItems.Grain, 500));
            Console.WriteLine($"Derthert's new party: 500 grain loaded, {derthertParty.ItemRoster.TotalFood} kept for a capacity of {derthertParty.InventoryCapacity}");

            for (int day = 1; day <= 3; day++)
            {
                Console.WriteLine($"--- Day {day} ---");
                campaign.RunDays(1);
                // CurrentSettlement is null while a party is on the map, and the ?? turns that
                // into the text "the field".
                Console.WriteLine($"Beren: {berenParty.DefaultBehavior} {berenParty.TargetSettlement}; Cerwyn: {cerwynParty.DefaultBehavior} {cerwynParty.TargetSettlement}, in {cerwynParty.CurrentSettlement?.ToString() ?? "the field"}");
                // Beren is killed after day 2's status line. Days 1 and 2 show his party with its
                // leader, and day 3 shows it after the leader is gone.
                if (day == 2)
                {
                    KillCharacterAction.ApplyByBattle(beren, null);
                }
            }
            module.EndGame(campaign);
        }

        /// <summary>
        /// The leader is both owner and leader of the LordPartyComponent, and he is counted once in
        /// the roster along with the troops. The main party, for example, gets 1 + 40 = 41 members.
        /// The settlement is entered last because entering moves the party to the settlement's
        /// position, and any listeners to the entry then see the finished party.
        /// </summary>
        private static MobileParty Party(Hero leader, Vec2 position, Settlement inside, CharacterObject troop, int count, Action<MobileParty> load = null)
        {
            return MobileParty.CreateParty(null, new LordPartyComponent(leader, leader), p =>
            {
                p.Position2D = position;
                p.MemberRoster.AddToCounts(leader.CharacterObject, 1);
                p.MemberRoster.AddToCounts(troop, count);
                // load is optional; when it is null, the party gets no goods.
                load?.Invoke(p);
                // When no settlement is given, the party stays in the field at the given position.
                if (inside != null) EnterSettlementAction.ApplyForParty(p, inside);
            });
        }
    }
}
