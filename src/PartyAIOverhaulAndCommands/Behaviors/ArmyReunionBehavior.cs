/*
 * Lets the player's army come back together after it breaks up, while the ArmyAutoRejoin setting
 * is on. Campaign ticks and events record or refresh the army's member list through
 * MyArmyExtension. They also raise a per-hero rejoin flag, which the hourly tick passes to
 * MyArmyExtension.ExecuteReJoin. Harmony patches feed the same store: the dispersal prefix saves
 * why the player's army ended, the Army setter postfix turns that reason plus any active war into
 * the rejoin flag, and the army-management and party-menu patches drop dismissed parties from the
 * list. A last patch, not tied to the setting, lets the map bar offer gathering whenever the main
 * party has no army.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using System.Windows.Forms;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Roster;
using Helpers;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.Localization;
using TaleWorlds.Library;
using System.Reflection.Emit;
using TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu.Overlay;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapBar;
using TaleWorlds.Engine.GauntletUI;
using SandBox.View.Map;
using static PartyAIOverhaulCommands.Utils;
using static PartyAIOverhaulCommands.HeroExtension;
using TaleWorlds.CampaignSystem.ViewModelCollection.ArmyManagement;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    internal class ArmyReunionBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Replaced on every Init call, so it always refers to the most recently created behavior.
        /// </summary>
        public static ArmyReunionBehavior Instance { get; private set; }

        public static ArmyReunionBehavior Init()
        {
            Instance = new ArmyReunionBehavior();

            return Instance;
        }

        /// <summary>
        /// Listeners are non-serialized, so they must be registered again each session; the
        /// remembered data is handled through MyArmyExtension instead.
        /// </summary>
        public override void RegisterEvents()
        {

            CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, OnDailyTick);
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched);
            CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, HourlyTick);

            CampaignEvents.PartyRemovedFromArmyEvent.AddNonSerializedListener(this, OnPartyRemovedFromArmy);
        }

        /// <summary>
        /// Nothing is written from here. On load it only calls MyArmyExtension.InitAll, so whatever
        /// that class keeps is rebuilt before any tick or patch reads it.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            if (dataStore.IsLoading)
            {
                MyArmyExtension.InitAll();
            }
        }

        /// <summary>
        /// Skipped while the player is a prisoner, and when the main party or its army is null.
        /// Otherwise it passes the army and the configured memo interval in days to
        /// RecordPartyMember.
        /// </summary>
        private void OnDailyTick()
        {
            if (PartyAIOverhaulCommands.Config.Value.ArmyAutoRejoin && !Hero.MainHero.IsPrisoner)
            {
                var mainParty = MobileParty.MainParty;
                if (mainParty == null) return;

                var army = mainParty.Army;
                if (army == null) return;
                MyArmyExtension.RecordPartyMember(
                    army ,PartyAIOverhaulCommands.Config.Value.ArmyMemberMemoIntervalDays);
            }
        }

        private void OnSessionLaunched(CampaignGameStarter obj)
        {
            if (PartyAIOverhaulCommands.Config.Value.ArmyAutoRejoin)
            {
                RecordArmyMember();

            }
        }
        /// <summary>
        /// Runs every hour whether or not the flag is set; deciding whether a rejoin is needed is
        /// left to ExecuteReJoin.
        /// </summary>
        private void HourlyTick()
        {
            if (PartyAIOverhaulCommands.Config.Value.ArmyAutoRejoin)
            {
                MyArmyExtension.ExecuteReJoin(Hero.MainHero);
            }
        }
        /// <summary>
        /// Raises the main hero's rejoin flag only when the removed party belongs to the player
        /// clan and its Army still equals the army the main hero's party is in. Parties of other
        /// clans, or a null party, leave the flag unchanged.
        /// </summary>
        private void OnPartyRemovedFromArmy(MobileParty removeParty)
        {
            if (PartyAIOverhaulCommands.Config.Value.ArmyAutoRejoin)
            {
                if (removeParty != null && Hero.MainHero != null
                    && Hero.MainHero.PartyBelongedTo != null && Hero.MainHero.PartyBelongedTo.Army != null
                    && removeParty.ActualClan == Clan.PlayerClan && removeParty.Army == Hero.MainHero.PartyBelongedTo.Army)
                {
                    MyArmyExtension.SetReJoinArmyFlg(Hero.MainHero, true);
                }
            }
        }
        /// <summary>
        /// Called once at session launch. It refreshes the member list only when GetDaysUntilNow
        /// for the current army returns zero or less; a null party or army does nothing.
        /// </summary>
        private void RecordArmyMember()
        {
            if (Hero.MainHero.PartyBelongedTo != null)
            {
                var army = Hero.MainHero.PartyBelongedTo.Army;
                if (army != null && MyArmyExtension.GetDaysUntilNow(army) <= 0)
                {
                    MyArmyExtension.RefreshMemberList(army);
                }
            }
        }





        /// <summary>
        /// Prefix on Army.DisperseInternal, so it sees the dispersion reason before the army is
        /// torn down.
        /// </summary>
        [HarmonyPatch(typeof(Army), "DisperseInternal")]
        class TestDispersionReasonPatch
        {

            static void Prefix(Army __instance, Army.ArmyDispersionReason reason = Army.ArmyDispersionReason.Unknown)
            {
                // Acts only for an army whose leader party's Name compares equal to the main
                // party's Name.
                if (PartyAIOverhaulCommands.Config.Value.ArmyAutoRejoin) { if (__instance != null && __instance.LeaderParty != null && __instance.LeaderParty.Name != null && MobileParty.MainParty != null && MobileParty.MainParty.Name != null && __instance.LeaderParty.Name == MobileParty.MainParty.Name)
                        {



                            // CohesionDepleted and NotEnoughParty are saved so the setter postfix
                            // can later raise the rejoin flag. ObjectiveFinished clears the member
                            // list, so nothing is rejoined. Every other reason leaves both
                            // untouched.
                            if (reason == Army.ArmyDispersionReason.CohesionDepleted || reason == Army.ArmyDispersionReason.NotEnoughParty)
                            {
                                MyArmyExtension.SetArmyDispersionReason(__instance, reason);
                            }
                            if (reason == Army.ArmyDispersionReason.ObjectiveFinished)
                            {
                                MyArmyExtension.ClearMemberList(__instance);

                            }
                        }
                    }
            }

            /// <summary>
            /// Harmony finalizer: it shows the flattened text of any exception from this patch in a
            /// message box.
            /// </summary>
            private static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(PartyAIOverhaulCommands.Utils.FlattenException(__exception));
                }
            }
        }

        /// <summary>
        /// Postfix on the MobileParty.Army setter, so it runs after every assignment of a party's
        /// army, including when it is set to null on leaving.
        /// </summary>
        [HarmonyPatch(typeof(MobileParty), nameof(MobileParty.Army), MethodType.Setter)]
        class TestDisperseArmyCancelPatch
        {
            [HarmonyPostfix]
            static void Postfix(MobileParty __instance)
            {
                if (PartyAIOverhaulCommands.Config.Value.ArmyAutoRejoin) { if (__instance?.LeaderHero != null)
                    {
                        if (Hero.MainHero?.IsPrisoner == false && MobileParty.MainParty != null)
                        {

                            // Matches the party by its leader hero's Name against the main party
                            // leader's Name.
                            if (__instance.LeaderHero?.Name == MobileParty.MainParty?.LeaderHero?.Name)
                            {
                                if (MobileParty.MainParty?.Army == null)
                                {
                                    MyArmyExtension.SetReJoinArmyFlg(Hero.MainHero, false); // the parties leaving first set it; only the reason and war decide

                                    // The saved reason is read through the main party's leader
                                    // hero and reset to Unknown right away, so a single dispersal
                                    // can raise the flag at most once.
                                    if ((MobileParty.MainParty?.LeaderHero?.GetArmyDispersionReason() == Army.ArmyDispersionReason.CohesionDepleted) ||
                                        (MobileParty.MainParty?.LeaderHero?.GetArmyDispersionReason() == Army.ArmyDispersionReason.NotEnoughParty))
                                    {
                                        MyArmyExtension.SetArmyDispersionReason(MobileParty.MainParty.LeaderHero, Army.ArmyDispersionReason.Unknown);

                                        int count = 0;

                                        // Counts the kingdoms the player's kingdom is at war with.
                                        // Example: at war with two kingdoms gives count 2 and the
                                        // flag is set. A clan with no kingdom makes the ?. chain
                                        // yield null rather than true, so count stays 0 and no
                                        // rejoin is requested.
                                        foreach (Kingdom kingdom in Kingdom.All)
                                        {
                                            if (MobileParty.MainParty.ActualClan?.Kingdom?.IsAtWarWith(kingdom) == true)
                                            {
                                                count++;
                                            }
                                        }
                                        if (count > 0)
                                        {

                                            MyArmyExtension.SetReJoinArmyFlg(Hero.MainHero, true);
                                        }
                                    }




                                }
                            }
                        }
                    }

                      // Separate from the block above. When the assigned army is led by a hero
                      // whose name matches the main party leader's, the player's current army
                      // member list is refreshed, so parties joining the player's army are picked
                      // up.
                      if (__instance != null && __instance.Army != null && MobileParty.MainParty != null &&
                       MobileParty.MainParty.Army != null && __instance.Army.LeaderParty != null && __instance.Army.LeaderParty.LeaderHero != null && MobileParty.MainParty.LeaderHero != null &&
                        __instance.Army.LeaderParty.LeaderHero.Name.ToString() == MobileParty.MainParty.LeaderHero.Name.ToString())
                    {
                        MyArmyExtension.RefreshMemberList(MobileParty.MainParty.Army);
                    }
                }
            }

            private static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(PartyAIOverhaulCommands.Utils.FlattenException(__exception));
                }
            }
        }




        /// <summary>
        /// Patches the Done action of the army management screen. The prefix runs before the game
        /// applies the cart and removals; the postfix runs after.
        /// </summary>
        [HarmonyPatch(typeof(ArmyManagementVM), "ExecuteDone")]
        class ArmyManagementScreenClosePatch
        {
            [HarmonyPrefix]
            static void Prefix(ArmyManagementVM __instance)
            {
                if (PartyAIOverhaulCommands.Config.Value.ArmyAutoRejoin) { MBBindingList<ArmyManagementItemVM> partiesToRemove;
                    // Player-clan parties in the cart that are not the main party and have no army
                    // yet get their leader's order cancelled through cancelOrder before they join.
                    foreach (ArmyManagementItemVM item in __instance.PartiesInCart)
                    {

                        if (item != null && item.Party != MobileParty.MainParty
                               && item.Party != null && item.Party.ActualClan != null
                               && (item.Party.ActualClan == Clan.PlayerClan) && item.Party.Army == null)
                        {
                            PartyAIOverhaulCommands.HeroExtension.cancelOrder(item.Party.LeaderHero);
                        }
                    }
                    // _partiesToRemove is private, so it is read through Traverse. Each leader in
                    // it is taken off the remembered member list, so a party the player removed is
                    // not brought back by a rejoin.
                    partiesToRemove = Traverse.Create(__instance).Field("_partiesToRemove").GetValue<MBBindingList<ArmyManagementItemVM>>();
                    if (MobileParty.MainParty != null && MobileParty.MainParty.Army != null)
                    {
                        foreach (ArmyManagementItemVM item in partiesToRemove)
                        {
                            MyArmyExtension.RemoveMemberList(MobileParty.MainParty.Army, item.Party.LeaderHero);
                        }
                    }
                }
            }
            [HarmonyPostfix]
            static void Postfix(ArmyManagementVM __instance)
            {
               // After the game has applied the changes, the member list is rebuilt from the army
               // as it now stands.
               if(PartyAIOverhaulCommands.Config.Value.ArmyAutoRejoin) {

                    if (MobileParty.MainParty != null && MobileParty.MainParty.Army != null)
                    {
                        MyArmyExtension.RefreshMemberList(MobileParty.MainParty.Army);
                    }
                }
            }
            private static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(PartyAIOverhaulCommands.Utils.FlattenException(__exception));
                }
            }
        }









        /// <summary>
        /// Not tied to the ArmyAutoRejoin setting. It watches the party context menu for the
        /// army-dismiss action.
        /// </summary>
        [HarmonyPatch(typeof(GameMenuOverlay), nameof(GameMenuOverlay.ExecuteTroopAction))]
        class PAO_GameMenuOverlay_ExecuteTroopActionPatch
        {
            [HarmonyPrefix]
            static void Prefix(GameMenuOverlay __instance, object o)
            {
                // The action arrives as a boxed value of a nested enum type that is looked up by
                // name through reflection. Its name is then compared with "ArmyDismiss".
                string menuOverlayContextListName = Enum.GetName(
                            typeof(GameMenuOverlay).Assembly.
                            GetType("TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu.Overlay.GameMenuOverlay+MenuOverlayContextList"), o
                            );
                bool isArmyDismiss = menuOverlayContextListName == "ArmyDismiss";
                if (isArmyDismiss)
                {
                    // _contextMenuItem is private and holds the party the menu was opened on. As a
                    // prefix, this runs while that party is still in its army, so the army
                    // reference used here is not yet cleared.
                    GameMenuPartyItemVM contextMenuItem = Traverse.Create(__instance).Field("_contextMenuItem").GetValue<GameMenuPartyItemVM>();
                    if (contextMenuItem != null)
                    {
                        MyArmyExtension.RemoveMemberList(contextMenuItem.Party.MobileParty.Army, contextMenuItem.Party.LeaderHero);
                    }
                }
            }
            private static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(PartyAIOverhaulCommands.Utils.FlattenException(__exception));
                }
            }
        }



        /// <summary>
        /// Postfix on the map bar's gather-army check; it does not read the ArmyAutoRejoin setting.
        /// </summary>
        [HarmonyPatch(typeof(MapBarVM), "UpdateCanGatherArmyAndReason")]
        class PAO_UpdateCanGatherArmyAndReasonPatch
        {
            
            [HarmonyPostfix]
            static void Postfix(MapBarVM __instance)
            {
                // Whenever the main party has no army, it overrides whatever the original
                // computed: gathering becomes available and the reason hint is emptied.
                if (MobileParty.MainParty.Army == null)
                {
                    __instance.CanGatherArmy = true;
                    __instance.GatherArmyHint.HintText = TextObject.Empty;

                }


            }
            private static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(PartyAIOverhaulCommands.Utils.FlattenException(__exception));
                }
            }
        }

    }
}
