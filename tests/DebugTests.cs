/*
 * Exercises the mod's debugging aids inside a started TestWorld. A party-info code is copied to
 * the clipboard and decoded again by a console command. Lord parties left without a leader are
 * logged on the daily tick. A captive held in a town's brothel is looked up. ObjectLoadData fills
 * struct-typed members from child structs on a save read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using CaptivityEvents.Brothel;
using HarmonyLib;
using PartyAiOverhaulAndCommands.Behaviors;
using PartyAIOverhaulCommands.src.Behaviours;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.Library;
using TaleWorlds.SaveSystem.Load;
using Xunit;

namespace PartyAIOverhaulCommands.Tests
{
    public class DebugTests
    {
        /// <summary>
        /// Where and Other hold a struct, so a read fills them from child structs that are
        /// registered on ObjectLoadData and referred to by index.
        /// </summary>
        private class Saved { public int Count; public Pos Where; public Pos Other; }
        private struct Pos { public int X; }

        /// <summary>
        /// Runs the console command with the given words as its arguments and returns only its
        /// output text.
        /// </summary>
        private static string Console(params string[] args) => CommandLineFunctionality.CallFunction("pao.extract_party_info", new List<string>(args), out _);

        [Fact]
        public void PartyInfoCodeCopiedAndConsoleCommandExtractsIt()
        {
            var world = new TestWorld();
            Hero lord = world.Lord("Beren");
            world.Party(lord, new Vec2(5, 0), 20);
            world.Start();
            // Non-default settings, an order and a wage limit are set so that the decoded text has
            // Config, Order and PerpetualOrder sections to check.
            Config.Value.ReviveParty = true;
            lord.SetPartyWageLimit(300);
            PartyAICommandsBehavior.RegisterOrder(lord, new PartyOrder { OwnerHero = lord, ScoreMultiplier = 2f, Action = "Patrol" });

            // Producing the code also copies it to the clipboard and shows a Success inquiry.
            string code = new PAO_DebugPartyInfo().OutputPartyInfo(world.MainHero, lord);
            Assert.Equal(code, Clipboard.GetText());
            Assert.Equal("Success", InformationManager.Inquiries[0].TitleText);

            // The text after the code does not stop the command from decoding it, and its output
            // minus the closing clipboard sentence is what it copies.
            string text = Console(code + " | note");
            Assert.Equal(text.Replace("\n\nThe same content was copied to the clipboard.", ""), Clipboard.GetText());
            // Each setting is written as name, current value and then its default in parentheses:
            // ReviveParty is True against False, and the wage limit is 300 against 0.
            foreach (string line in new[] { "#PartyInfo", "Clan:Player Clan", "Party:Beren's Party", "#Config", "* ReviveParty:True (False)",
                "#Order", "* ScoreMultiplier:2 (1)", "* OwnerHero:Beren ()", "#PerpetualOrder", "* PartyWageLimit:300 (0)" })
            {
                Assert.Contains(line, text);
            }
        }

        [Fact]
        public void LeaderlessPartyLoggedWithStackTraceAndDaily()
        {
            var world = new TestWorld();
            Hero lord = world.Lord("Beren");
            var party = world.Party(lord, new Vec2(5, 0), 20);
            world.Start();
            Config.Value.DebugNoLeaderHeroParty = true;
            var log = new MemoryStream();
            Exception ended;
            // Harmony's file log is redirected into memory so the written text can be read back;
            // the finally block detaches it.
            FileLog.LogWriter = new StreamWriter(log);
            try
            {
                // Init is expected to raise an ArgumentException that mentions
                // FieldInfo::SetValue, and the daily check below still logs after it.
                Assert.Contains("FieldInfo::SetValue", Assert.IsType<ArgumentException>(Record.Exception(() => PAO_DetectNoLeaderHeroParty.Init())).Message);
                party.RemovePartyLeader();
                // One daily tick on the leaderless party writes a stack-trace entry with its name,
                // a null leader and a trace through this test method, then the no-leader notice.
                CampaignEvents.DailyTickEvent.Invoke();
                string text = System.Text.Encoding.UTF8.GetString(log.ToArray());
                Assert.Contains("**StackTrace (General type) : " + party.Name + " : null : ", text);
                Assert.Contains(nameof(LeaderlessPartyLoggedWithStackTraceAndDaily), text);
                Assert.Contains("** The mod has found a party of lords with no leader hero **", text);
                Assert.Contains("MobilePartyName : " + party.Name, text);
                // After an hour passes and the log is emptied, the next daily tick writes nothing
                // for the same party.
                world.Campaign.RunHours(1);
                log.SetLength(0);
                CampaignEvents.DailyTickEvent.Invoke();
                Assert.Empty(log.ToArray());
            }
            finally
            {
                FileLog.LogWriter = null;
                // The writer is reset first and End is recorded rather than thrown; afterwards
                // ChangePartyLeader carries no postfix.
                ended = Record.Exception(() => PAO_DetectNoLeaderHeroParty.End());
            }
            Assert.IsType<BadImageFormatException>(ended);
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(LordPartyComponent), "ChangePartyLeader")).Postfixes);
        }

        [Fact]
        public void CaptiveInBrothelOfHisSettlementIsFound()
        {
            var world = new TestWorld();
            var brothels = new CEBrothelBehavior();
            world.Campaign.CampaignBehaviorManager.AddBehavior(brothels);
            world.Start();
            Hero captive = world.Lord("Captive", world.EnemyClan);
            captive.StayingInSettlement = world.Town;
            brothels.AddBrothel(world.Town).CaptiveProstitutes.Add(captive.CharacterObject);

            Assert.True(PAO_ForCaptivityEventsBehavior.MissingNonReleaseHeroCheckCondition(captive));
        }

        [Fact]
        public void SaveReadGivesStructMembersTheirChildStructs()
        {
            var saved = new Saved();
            // Child struct 0 gets X = 7, and AddStructField points Where at it, so Read sets Count
            // to 3 and Where.X to 7.
            var data = new ObjectLoadData(saved);
            data.AddChildStruct(new Pos()).AddField("X", 7);
            data.AddField("Count", 3);
            data.AddStructField("Where", 0);
            data.Read();

            Assert.Equal(3, saved.Count);
            Assert.Equal(7, saved.Where.X);
        }

        [Fact]
        public void ErrorPaths()
        {
            var world = new TestWorld();
            var brothels = new CEBrothelBehavior();
            world.Campaign.CampaignBehaviorManager.AddBehavior(brothels);
            world.Start();
            Hero other = world.Lord("Other", world.EnemyClan);
            // No code is produced for a lord of the enemy clan, and unknown or missing arguments
            // get messages instead of party info.
            Assert.Equal("", new PAO_DebugPartyInfo().OutputPartyInfo(world.MainHero, other));
            Assert.Equal("Invalid code.", Console("notacode"));
            Assert.StartsWith("Format is", Console());
            Assert.StartsWith("Format is", Console("help"));

            other.StayingInSettlement = world.Town;
            // A brothel in a castle, not the town where the hero stays, does not count, and
            // neither does a freshly started world that lacks the brothel behavior.
            brothels.AddBrothel(new TaleWorlds.CampaignSystem.Settlements.Settlement("castle", "Castle", TaleWorlds.CampaignSystem.Settlements.Settlement.Kind.Castle, world.EnemyClan, new Vec2(9, 9)))
                .CaptiveProstitutes.Add(other.CharacterObject);
            Assert.False(PAO_ForCaptivityEventsBehavior.MissingNonReleaseHeroCheckCondition(other));
            new TestWorld().Start();
            Assert.False(PAO_ForCaptivityEventsBehavior.MissingNonReleaseHeroCheckCondition(other));

            var saved = new Saved();
            var data = new ObjectLoadData(saved);
            // Only index 0 is registered: Other points at index 1 and keeps X = 0, while Where
            // gets X = 4.
            data.AddChildStruct(new Pos { X = 4 });
            data.AddStructField("Other", 1);
            data.AddStructField("Where", 0);
            data.Read();
            Assert.Equal(0, saved.Other.X);
            Assert.Equal(4, saved.Where.X);
        }
    }
}
