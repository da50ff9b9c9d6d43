/*
 * Keeps player-clan lords' temporary orders so they can be resumed later, and replaces the
 * engine's object-load read step. The Harmony prefix on ObjectLoadData.Read reads nested structs
 * and member values itself, then links custom-struct members to their child structs. Every AI
 * hour, ReturnOrderBehavior checks player-clan parties that are outside armies. A leader with no
 * order gets a saved order back through ReturnOrderHeroExtension, and a leader that has an order
 * loses any saved one. Saved orders live in one static ReturnOrderHero instance, keyed by hero
 * StringId and filled by OrderSaveTemp.
 */
using PartyAIOverhaulCommands;
using PartyAIOverhaulCommands.src.Behaviours;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.SaveSystem;
using TaleWorlds.SaveSystem.Load;
using Utils = PartyAIOverhaulCommands.Utils;
using HarmonyLib;

namespace PartyAiOverhaulAndCommands
{
    namespace Behaviors
    {
        [HarmonyPatch(typeof(ObjectLoadData), "Read")]
        internal static class PAO_RestoreSaveDataPatch170d171b
        {
            /// <summary>
            /// Runs instead of the original Read, since returning false skips it. Child structs are
            /// read first so their Target objects exist before the members that point at them are
            /// linked.
            /// </summary>
            private static bool Prefix(ObjectLoadData __instance)
            {
                List<ObjectLoadData> childStructs = Traverse.Create(__instance).Field("_childStructs").GetValue<List<ObjectLoadData>>();
                foreach (ObjectLoadData childStruct in childStructs)
                {
                    childStruct.Read();
                }

                // MemberLoadData and SavedMemberType are not public, so they are looked up by name
                // and used only through reflection.
                var memberLoadDataType = typeof(ObjectLoadData).Assembly.GetType("TaleWorlds.SaveSystem.Load.MemberLoadData");
                var savedMemberTypeType = typeof(LoadData).Assembly.GetType("TaleWorlds.SaveSystem.SavedMemberType");
                var memberValues = Traverse.Create(__instance).Field("_memberValues").GetValue();
                var memberValuesCount = Traverse.Create(memberValues).Property("Count").GetValue<int>();
                for (var i = 0; i < memberValuesCount; i++)
                {
                    // The list is walked through its backing array, which can be longer than
                    // Count, so only the first Count slots are used.
                    var memberValue = (Traverse.Create(memberValues).Field("_items").GetValue() as Array).GetValue(i);
                    AccessTools.Method(memberLoadDataType, "Read").Invoke(memberValue, null);
                    var savedMemberType = Traverse.Create(memberValue).Property("SavedMemberType").GetValue();
                    if (Enum.GetName(savedMemberTypeType, savedMemberType) != "CustomStruct")
                    {
                        continue;
                    }

                    // For a CustomStruct member, Data is an index into the child struct list. With
                    // three child structs, Data 2 links the member to the third one's Target,
                    // while Data 3 is skipped and the member gets no struct data.
                    var childStructIndex = (int)Traverse.Create(memberValue).Property("Data").GetValue();
                    if (childStructIndex >= childStructs.Count)
                    {
                        continue;
                    }

                    var childStructTarget = childStructs[childStructIndex].Target;

                    AccessTools.Method(memberLoadDataType, "SetCustomStructData").Invoke(memberValue, new[] { childStructTarget });
                }

                return false;
            }
            
            /// <summary>
            /// If the prefix throws, the flattened exception text is shown in a message box. The
            /// finalizer returns nothing, so the exception is not replaced.
            /// </summary>
            private static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(Utils.FlattenException(__exception));

                }
            }
        }
        public class ReturnOrderBehavior : CampaignBehaviorBase
        {
            public static ReturnOrderBehavior Instance { get; private set; }

            /// <summary>
            /// Each call creates a new instance and makes it the shared Instance, replacing any
            /// earlier one.
            /// </summary>
            public static ReturnOrderBehavior Init()
            {
                Instance = new();
                return Instance;
            }

            public override void RegisterEvents()
            {
                // The listener is non-serialized, so the hookup is not written to saves.
                CampaignEvents.AiHourlyTickEvent.AddNonSerializedListener(this, AiHourlyTick);
            }

            public override void SyncData(IDataStore dataStore)
            {
                // Nothing is saved or loaded, and reading IsLoading has no effect.
                _ = dataStore.IsLoading;
            }

            private void AiHourlyTick(MobileParty mobileParty, PartyThinkParams partyThinkParams)
            {
                // Only player-clan parties that have a leader and are outside any army are
                // handled. Army members keep whatever saved order they have.
                if (mobileParty != null && mobileParty.Army == null && mobileParty.LeaderHero != null && mobileParty.ActualClan != null && mobileParty.ActualClan == Clan.PlayerClan)
                {
                    // When getOrder returns null, a saved order is restored. When the leader
                    // already has an order, any saved one is discarded.
                    if (mobileParty.LeaderHero.getOrder() == null)
                    {
                        ReturnOrderHeroExtension.SetCancelOrder(mobileParty.LeaderHero);
                    }
                    else
                    {
                        ReturnOrderHeroExtension.RemoveCancelOrder(mobileParty.LeaderHero);
                    }
                }
            }
        }
        public class ReturnOrderHero
        {
            public enum Situation
            {
                Party,
                Army,
                Caravan
            }
            /// <summary>
            /// Keyed by TextObject. TransferOldToNewData moves its entries into TempOrderMap2.
            /// </summary>
            [SaveableProperty(1)]
            public Dictionary<TextObject, Tuple<PartyOrder, Situation>> TempOrderMap { get; set; } = new();

            /// <summary>
            /// Keyed by hero StringId. This is the map that ReturnOrderHeroExtension reads and
            /// writes.
            /// </summary>
            [SaveableProperty(2)]
            public Dictionary<string, Tuple<PartyOrder, Situation>> TempOrderMap2 { get; set; } = new();

            /// <summary>
            /// Each key's text is resolved to a hero with CampaignCheats.GetHero, and the entry is
            /// copied under that hero's StringId, overwriting any existing one. Keys that name no
            /// hero or a dead hero are dropped. The old map is emptied in every case.
            /// </summary>
            public void TransferOldToNewData()
            {
                if (TempOrderMap2 == null)
                {
                    TempOrderMap2 = new Dictionary<string, Tuple<PartyOrder, Situation>>();
                }
                foreach (KeyValuePair<TextObject, Tuple<PartyOrder, Situation>> entry in TempOrderMap)
                {
                    Hero hero = CampaignCheats.GetHero(entry.Key.ToString());
                    if (hero != null && !hero.IsDead)
                    {
                        TempOrderMap2[hero.StringId] = entry.Value;
                    }
                }
                TempOrderMap.Clear();
            }
        }

        public static class ReturnOrderHeroExtension
        {
            /// <summary>
            /// One static store shared by all heroes.
            /// </summary>
            public static ReturnOrderHero returnOrderHero = new();
            /// <summary>
            /// Records the leader's current order together with the situation at that moment,
            /// replacing any earlier record. A leader without an order records nothing.
            /// </summary>
            public static void OrderSaveTemp(this Hero leader)
            {

                PartyOrder order = leader.getOrder();
                if (order != null)
                {
                    ReturnOrderHero.Situation partySituation = GetPartySituation(leader);
                    returnOrderHero.TempOrderMap2[leader.StringId] = new Tuple<PartyOrder, ReturnOrderHero.Situation>(order, partySituation);
                }
            }

            /// <summary>
            /// Army takes precedence over caravan, so a caravan inside an army counts as Army. A
            /// hero with no party counts as Party.
            /// </summary>
            static ReturnOrderHero.Situation GetPartySituation(Hero leader)
            {
                ReturnOrderHero.Situation situation = ReturnOrderHero.Situation.Party;
                if (leader.PartyBelongedTo != null)
                {
                    if (leader.PartyBelongedTo.Army != null)
                    {
                        situation = ReturnOrderHero.Situation.Army;
                    }
                    else if (leader.PartyBelongedTo.Army == null && !leader.PartyBelongedTo.IsCaravan)
                    {
                        situation = ReturnOrderHero.Situation.Party;
                    }
                    else if (leader.PartyBelongedTo.IsCaravan)
                    {
                        situation = ReturnOrderHero.Situation.Caravan;
                    }
                }
                return situation;
            }

            /// <summary>
            /// Restores the order only if the leader is not in an army now; the stored situation is
            /// not consulted. The entry is removed before movement is reissued, so a saved order is
            /// restored at most once.
            /// </summary>
            public static void SetCancelOrder(this Hero leader)
            {
                if (returnOrderHero.TempOrderMap2.TryGetValue(leader.StringId, out Tuple<PartyOrder, ReturnOrderHero.Situation> tempOrder))
                {
                    if (GetPartySituation(leader) != ReturnOrderHero.Situation.Army)
                    {
                        PartyAICommandsBehavior.RegisterOrder(leader, tempOrder.Item1);
                        returnOrderHero.TempOrderMap2.Remove(leader.StringId);
                        SettingOrder(tempOrder);
                    }
                }
            }

            /// <summary>
            /// Only escort and patrol orders get a direct movement call. The order's owner hero
            /// must belong to a party, because PartyBelongedTo.Ai is used.
            /// </summary>
            static void SettingOrder(Tuple<PartyOrder, ReturnOrderHero.Situation> tempOrder)
            {
                if (tempOrder.Item1.Behavior == AiBehavior.EscortParty)
                {
                    tempOrder.Item1.OwnerHero.PartyBelongedTo.Ai.SetMoveEscortParty(tempOrder.Item1.TargetParty);
                }
                else if (tempOrder.Item1.Behavior == AiBehavior.PatrolAroundPoint)
                {
                    tempOrder.Item1.OwnerHero.PartyBelongedTo.Ai.SetMovePatrolAroundSettlement(tempOrder.Item1.TargetSettlement);
                }
            }
            /// <summary>
            /// Drops this leader's saved order if one exists; otherwise nothing happens.
            /// </summary>
            public static void RemoveCancelOrder(this Hero leader)
            {
                if (returnOrderHero.TempOrderMap2.TryGetValue(leader.StringId, out Tuple<PartyOrder, ReturnOrderHero.Situation> tempOrder))
                {
                    returnOrderHero.TempOrderMap2.Remove(leader.StringId);
                }
            }

            /// <summary>
            /// Returns true when a saved order is waiting for this leader.
            /// </summary>
            public static bool CheckCancelOrder(this Hero leader)
            {
                if (returnOrderHero.TempOrderMap2.TryGetValue(leader.StringId, out Tuple<PartyOrder, ReturnOrderHero.Situation> tempOrder))
                {
                    return true;
                }

                return false;
            }
        }
    }
}
