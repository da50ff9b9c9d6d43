/*
 * Applies two Harmony patches to the interface. One forces UIConfig.DoNotUseGeneratedPrefabs to
 * read true. The other watches commands on army management list items: right-clicking a hero-led
 * party looks up the open army management view model on the map screen. It then opens a
 * conversation with the leader, starts an encounter with the party, or reports that the hero is
 * busy, and afterwards cancels the army management view. The behavior class itself registers no
 * events and saves nothing.
 */
using System;
using HarmonyLib;
using PartyAIOverhaulCommands;
using PartyAiOverhaulAndCommands;
using System.Windows.Forms;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.ViewModelCollection.ArmyManagement;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_TelepathyBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
            if (dataStore.IsLoading)
            {

            }
        }

        [HarmonyPatch(typeof(UIConfig), "DoNotUseGeneratedPrefabs", MethodType.Getter)]
        class PAO_UIConfig_DoNotUseGeneratedPrefabsPatch
        {
            /// <summary>
            /// When the getter yields false, both the static property and the result are set to
            /// true, so later reads are already true and skip this branch.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (__result == false)
                    UIConfig.DoNotUseGeneratedPrefabs = __result = true;
            }

            /// <summary>
            /// Only reports the exception in a message box; with a void return, Harmony still
            /// rethrows it.
            /// </summary>
            private static void Finalizer(Exception __exception)
            {
                if (__exception is not null)
                {
                    MessageBox.Show(Utils.FlattenException(__exception));
                }
            }
        }

        [HarmonyPatch(typeof(TaleWorlds.Library.ViewModel), "ExecuteCommand")]
        class PAO_ArmyManagementItemVM_ExecuteCommandPatch
        {
            /// <summary>
            /// Returns null unless the top screen is exactly a MapScreen with army management open.
            /// It reads "_armyManagementDatasource" from the map overlay view if that view exists.
            /// Otherwise it reads "_armyManagementVM" from the global layer inside the map bar
            /// view.
            /// </summary>
            private static ArmyManagementVM GetArmyManagementVM()
            {
                ArmyManagementVM armyManagementVM = null;
                var topScreen = TaleWorlds.ScreenSystem.ScreenManager.TopScreen;

                if(topScreen.GetType() == typeof(SandBox.View.Map.MapScreen))
                {
                    var mapScreen = topScreen as SandBox.View.Map.MapScreen;
                    if(mapScreen.IsInArmyManagement == true)
                    {
                        var mapOverlayView = mapScreen.GetMapView<SandBox.GauntletUI.Map.GauntletMapOverlayView>();
                        if(mapOverlayView != null)
                        {
                            armyManagementVM = Traverse.Create(mapOverlayView).Field("_armyManagementDatasource").GetValue<ArmyManagementVM>();
                        }
                        else
                        {
                            var mapBarView = mapScreen.GetMapView<SandBox.GauntletUI.Map.GauntletMapBarView>();
                            if(mapBarView != null)
                            {
                                var mapBarGlobalLayer = Traverse.Create(mapBarView).Field("_gauntletMapBarGlobalLayer").GetValue<SandBox.GauntletUI.Map.GauntletMapBarGlobalLayer>();
                                if(mapBarGlobalLayer != null)
                                {
                                    armyManagementVM = Traverse.Create(mapBarGlobalLayer).Field("_armyManagementVM").GetValue<ArmyManagementVM>();
                                }
                            }
                        }
                    }
                }

                return armyManagementVM;
            }


            /// <summary>
            /// Patches the base ViewModel.ExecuteCommand, so it runs for every command on every
            /// view model. The exact-type test lets only ArmyManagementItemVM instances go further.
            /// </summary>
            private static void Postfix(TaleWorlds.Library.ViewModel __instance, string commandName, object[] parameters)
            {
                if(__instance.GetType() == typeof(ArmyManagementItemVM))
                {
                    var itemVM = __instance as ArmyManagementItemVM;
                    if(commandName == "ExecuteRightClick")
                    {
                        var targetParty = itemVM.Party;
                        if (targetParty != null && targetParty.LeaderHero != null)
                        {
                            var armyManagementVM = GetArmyManagementVM();
                            if (armyManagementVM != null)
                            {
                                // While an encounter, a location complex or a menu is active, a
                                // map conversation is opened directly instead of starting a new
                                // encounter.
                                if (TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Current != null || TaleWorlds.CampaignSystem.Settlements.Locations.LocationComplex.Current != null || TaleWorlds.CampaignSystem.Campaign.Current.CurrentMenuContext != null)
                                {
                                    TaleWorlds.CampaignSystem.Conversation.CampaignMapConversation.OpenConversation(new TaleWorlds.CampaignSystem.Conversation.ConversationCharacterData(CharacterObject.PlayerCharacter, null, false, false, false, true), new TaleWorlds.CampaignSystem.Conversation.ConversationCharacterData(targetParty.LeaderHero.CharacterObject, null, false, false, false, true));
                                }
                                else if (targetParty.MapEvent == null)
                                {
                                    // The target is not in a map event, so an encounter between
                                    // the main party and the target is started.
                                    TaleWorlds.CampaignSystem.EncounterManager.StartPartyEncounter(PartyBase.MainParty, targetParty.Party);
                                }
                                else
                                {
                                    // A null name falls back to the generic busy text.
                                    if (targetParty.LeaderHero.Name != null)
                                    {
                                        InformationManager.ShowInquiry(new InquiryData("Hero is busy", "It appears that " + targetParty.LeaderHero.Name.ToString() + " is too busy to respond.", true, false, "OK", "", null, null));
                                    }
                                    else
                                    {
                                        InformationManager.ShowInquiry(new InquiryData("Hero is busy", "This hero seems to be too busy to respond.", true, false, "OK", "", null, null));
                                    }
                                }
                                // Runs in all three branches, so the army management view is
                                // cancelled after any right-click that found it.
                                armyManagementVM.ExecuteCancel();
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Same reporting as the other finalizers: a message box, after which Harmony rethrows
            /// the exception.
            /// </summary>
            private static void Finalizer(Exception __exception)
            {
                if (__exception is not null)
                {
                    MessageBox.Show(Utils.FlattenException(__exception));
                }
            }
        }
    }
}
