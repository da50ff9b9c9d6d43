/*
 * Keeps the player clan's parties alive and keeps their wage limits in step with a per-hero limit
 * stored through PartyPerpetualOrderExtension. On load, each clan war party's current payment
 * limit is copied to its leader's stored limit, and heroes with a perpetual order whose stored
 * limit is zero are given the wage model's MaxWage. Each day, when ReviveParty is enabled, idle
 * lords and companions that hold an order or a cancel-order flag get a new clan party if the clan
 * is below its commander limit. A new party takes its leader's stored limit, and a Harmony postfix
 * on SetWagePaymentLimit writes later changes back to the hero. A clan hero who becomes governor
 * has their order and cancel flag cleared.
 */
using HarmonyLib;
using Helpers;
using PartyAIOverhaulCommands;
using System;
using System.Linq;
using System.Windows.Forms;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_RevivePartyBehavior : CampaignBehaviorBase
    {
        public static new PAO_RevivePartyBehavior Instance { get; set; }

        public static PAO_RevivePartyBehavior Init()
        {
            Instance = new PAO_RevivePartyBehavior();
            return Instance;
        }

        public override void RegisterEvents()
        {
            CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, OnDailyTick);
            CampaignEvents.MobilePartyCreated.AddNonSerializedListener(this, OnMobilePartyCreated);
            CampaignEvents.OnGameLoadFinishedEvent.AddNonSerializedListener(this, OnGameLoadFinished);
            CampaignEvents.OnGovernorChangedEvent.AddNonSerializedListener(this, OnGovernorChanged);
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        /// <summary>
        /// Live parties are read first and zero limits filled second, so a hero that is still
        /// leading a party keeps that party's limit, while an order holder with no party gets
        /// MaxWage instead of zero.
        /// </summary>
        private void OnGameLoadFinished()
        {
            foreach (var warParty in Clan.PlayerClan.WarPartyComponents)
            {
                if(warParty != null && warParty.MobileParty != null && warParty.MobileParty.LeaderHero != null)
                {
                    PartyPerpetualOrderExtension.SetPartyWageLimit(warParty.MobileParty.LeaderHero, warParty.MobileParty.PaymentLimit);
                }
            }
            foreach (Hero hero in PartyPerpetualOrderExtension.GetAllHeroPerpetualOrders())
            {
                // A stored limit of zero is treated as unset.
                if (PartyPerpetualOrderExtension.GetPartyWageLimit(hero) == 0)
                {
                    PartyPerpetualOrderExtension.SetPartyWageLimit(hero, TaleWorlds.CampaignSystem.Campaign.Current.Models.PartyWageModel.MaxWage);
                }
            }
        }

        private void OnDailyTick()
        {
            // With the option off, no party is revived, but loading, governor and wage-limit
            // handling still run.
            if (PartyAIOverhaulCommands.Config.Value.ReviveParty)
            {
                foreach (Hero item in Clan.PlayerClan.Lords)
                {
                    ReviveParty(item);
                }
                foreach (Hero item in Clan.PlayerClan.Companions)
                {
                    ReviveParty(item);
                }
            }
        }

        private void OnGovernorChanged(Town fortification, Hero oldGovernor, Hero newGovernor)
        {
            if (newGovernor != null && newGovernor != Hero.MainHero && newGovernor.Clan == Clan.PlayerClan)
            {
                // Clearing both the order and the cancel flag means ReviveParty no longer picks
                // this hero up, on top of the GovernorOf check there.
                newGovernor.cancelOrder();
                newGovernor.RemoveCancelOrder();
            }
        }

        private void ReviveParty(Hero hero)
        {
            // The hero must be idle in a settlement: alive, active, not a prisoner, not
            // travelling, in no party and governing nothing.
            if (hero != null && hero != Hero.MainHero && hero.IsActive && !hero.IsDead && !hero.IsPrisoner && hero.PartyBelongedTo == null && hero.CurrentSettlement != null && !hero.IsTraveling && hero.GovernorOf == null)
            {
                if (hero.getOrder() != null || hero.CheckCancelOrder())
                {
                    // For example, with 3 war parties and a commander limit of 3 no party is
                    // created; one party must be lost before a hero can be revived.
                    if (hero.Clan.WarPartyComponents.Count < hero.Clan.CommanderLimit)
                    {
                        // The party is always made for Clan.PlayerClan; both callers only pass
                        // heroes of that clan.
                        MobilePartyHelper.CreateNewClanMobileParty(hero, Clan.PlayerClan, out var _);
                    }
                }
            }
        }

        private void OnMobilePartyCreated(MobileParty mobileParty)
        {
            if (mobileParty != null && mobileParty.LeaderHero != null && mobileParty.LeaderHero.Clan == Clan.PlayerClan && mobileParty.LeaderHero != Hero.MainHero)
            {
                // SetWagePaymentLimit is patched below, so this call also runs the Postfix, which
                // stores the same value back on the hero.
                mobileParty.SetWagePaymentLimit(mobileParty.LeaderHero.GetPartyWageLimit());
            }
        }

        /// <summary>
        /// ManualPatch must be called for the Postfix and Finalizer to apply to
        /// SetWagePaymentLimit; UnManualPatch takes them off again.
        /// </summary>
        public class PAO_PaymentLimitPatch
        {
            public static void ManualPatch(Harmony harmony)
            {
                HarmonyManualExtension.HarmonyManualPatch(typeof(PAO_PaymentLimitPatch), harmony, typeof(MobileParty), nameof(MobileParty.SetWagePaymentLimit), null);
            }

            public static void UnManualPatch(Harmony harmony)
            {
                HarmonyManualExtension.UnHarmonyManualPatch(typeof(PAO_PaymentLimitPatch), harmony, typeof(MobileParty), nameof(MobileParty.SetWagePaymentLimit), null);
            }

            /// <summary>
            /// Runs after the game sets a party's limit and records newLimit on the leader, so the
            /// limit outlives the party and is reapplied by OnMobilePartyCreated to the next party
            /// that hero leads.
            /// </summary>
            private static void Postfix(MobileParty __instance, int newLimit)
            {
                if (__instance != null && __instance.LeaderHero != null && __instance.LeaderHero.Clan == Clan.PlayerClan && __instance.LeaderHero != Hero.MainHero)
                {
                    __instance.LeaderHero.SetPartyWageLimit(newLimit);
                }
            }

            /// <summary>
            /// Any exception from the patched call is shown to the user as flattened text in a
            /// Windows Forms message box.
            /// </summary>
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
