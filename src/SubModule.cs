/*
 * Serves as the mod's entry point. On load it applies Harmony patches, first every
 * attribute-marked patch in the assembly and then five patch classes applied by hand. At each game
 * start that is a campaign, it registers the mod's campaign behaviours, with the order store
 * first. On game end it calls PAO_DetectNoLeaderHeroParty.End. A game that is not a campaign still
 * gets the patches but no behaviours.
 */
using HarmonyLib;
using PartyAiOverhaulAndCommands;
using PartyAiOverhaulAndCommands.Behaviors;
using PartyAIOverhaulCommands.src.Behaviours;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace PartyAIOverhaulCommands
{
    // The mod's entry point: the game calls it on load, at each game start and end.
    public class SubModule : MBSubModuleBase
    {
        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            // The id given to Harmony identifies the patches made through this instance.
            var harmony = new Harmony("mod.brasalio.bannerlord");
            // PatchAll applies the attribute-marked patch classes in this assembly. The
            // ManualPatch calls that follow apply the ones patched by hand through the same
            // Harmony instance.
            harmony.PatchAll(typeof(SubModule).Assembly);
            PAO_StayTownBehavior.PAO_StayTown_CampaignEventDispatcherAiHourlyTickPatch.ManualPatch(harmony);
            PAO_DisbandingPartySettlementRewriteBehavior.PAO_DisbandingPartySettlementRewriteAiHourlyTickPatch.ManualPatch(harmony);
            PAO_RevivePartyBehavior.PAO_PaymentLimitPatch.ManualPatch(harmony);
            Test_ArmyBattleMenuStuckPatch.ManualPatch(harmony);
            Test_TryToAssignTradeBoundForVillagePatch.ManualPatch(harmony);
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            base.OnGameStart(game, gameStarterObject);
            // The behaviours are added only when the game is a Campaign and the starter is a
            // CampaignGameStarter; the pattern also binds the starter for the AddBehavior calls.
            if (game.GameType is Campaign && gameStarterObject is CampaignGameStarter starter)
            {
                // Constructing this behaviour sets PartyAICommandsBehavior.Instance. A new one is
                // made at every campaign start, so the static accessors always reach the store of
                // the campaign now running.
                starter.AddBehavior(new PartyAICommandsBehavior());
                starter.AddBehavior(ReturnOrderBehavior.Init());
                starter.AddBehavior(PartyConversationBehavior.Init());
                starter.AddBehavior(PAO_StayTownBehavior.Init());
                starter.AddBehavior(PAO_RevivePartyBehavior.Init());
                starter.AddBehavior(AssultHideoutBehavior.Init());
                starter.AddBehavior(FoodManagementBehavior.Init());
                starter.AddBehavior(PAO_RemoveInconsistencyHeroBehavior.Init());
                starter.AddBehavior(MobilePartyCreatedBehavior.Init());
                starter.AddBehavior(ArmyReunionBehavior.Init());
                starter.AddBehavior(PAO_NotificationDeathBehavior.Init());
                starter.AddBehavior(PAO_DontTakeHeroesPrisoner.Init());
                starter.AddBehavior(PAO_PartyEscortBehavior.Init());
                starter.AddBehavior(PAO_DetectNoLeaderHeroParty.Init());
                starter.AddBehavior(new DisableGarrisonTakeLeave());
                starter.AddBehavior(new PAO_FixGetBehaviors());
                starter.AddBehavior(new PAO_DisbandingPartySettlementRewriteBehavior());
                starter.AddBehavior(new PAO_NotificationRemoveBehavior());
                starter.AddBehavior(new PAO_ForCaptivityEventsBehavior());
                starter.AddBehavior(new PAO_TelepathyBehavior());
                starter.AddBehavior(new PAO_DebugPartyInfoBehavior());
                starter.AddBehavior(new PAO_TestBehavior());
                starter.AddBehavior(new v110Helper());
            }
        }

        public override void OnGameEnd(Game game)
        {
            base.OnGameEnd(game);
            // Runs after the base handler, at every game end, campaign or not.
            PAO_DetectNoLeaderHeroParty.End();
        }
    }
}
