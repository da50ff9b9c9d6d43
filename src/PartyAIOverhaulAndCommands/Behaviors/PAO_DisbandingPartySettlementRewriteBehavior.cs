/*
 * Steers disbanding player-clan parties toward a town or castle instead of a village. The inner
 * patch runs after CampaignEventDispatcher.AiHourlyTick for a thinking party. It acts when the
 * party belongs to the player clan, is outside an army, and is disbanding or waiting to disband.
 * It then looks at the highest-scored AI choice, and if that is a trip to a village, adds a
 * GoToSettlement choice for the nearest non-besieged, non-hostile town or castle, scored one point
 * higher. The behavior itself registers no events and stores nothing.
 */
using HarmonyLib;
using Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_DisbandingPartySettlementRewriteBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {

        }

        public override void SyncData(IDataStore dataStore)
        {
            _ = dataStore.IsLoading;
        }

        //メソッドPostfixパッチに変更
        public class PAO_DisbandingPartySettlementRewriteAiHourlyTickPatch
        {
            //手動でパッチ適用する。.
            public static void ManualPatch(Harmony harmony)
            {
                HarmonyManualExtension.HarmonyManualPatch(typeof(PAO_DisbandingPartySettlementRewriteAiHourlyTickPatch), harmony, typeof(CampaignEventDispatcher), "AiHourlyTick", null);
            }
            //手動でパッチ解除する。
            public static void UnManualPatch(Harmony harmony)
            {
                HarmonyManualExtension.UnHarmonyManualPatch(typeof(PAO_DisbandingPartySettlementRewriteAiHourlyTickPatch), harmony, typeof(CampaignEventDispatcher), "AiHourlyTick", null);
            }
        
            /// <summary>
            /// Works on the PartyThinkParams after the dispatcher's tick has run. For example, if
            /// the top choice is going to a village scored 2.5, the town or castle gets 3.5 and so
            /// outranks it.
            /// </summary>
            static void Postfix(MobileParty party, PartyThinkParams partyThinkParams)
            {
                //DisbandPartyCampaignBehaviorを取得.
                DisbandPartyCampaignBehavior campaignBehavior = Campaign.Current.GetCampaignBehavior<DisbandPartyCampaignBehavior>();

                //プレイヤー氏族で軍に属さないパーティの場合.
                if (party != null && partyThinkParams != null && party.ActualClan == Clan.PlayerClan && party.Army == null)
                {
                    // IsDisbanding covers parties already dissolving; the behavior check covers
                    // those only queued for it.
                    if (party.IsDisbanding || (campaignBehavior != null && campaignBehavior.IsPartyWaitingForDisband(party)))
                    {
                        //解散させる対象パーティについて近くの町か城を探して返却する.
                        var settlement = GetNearestTownOrCastle(party, partyThinkParams, out var oldAITuple);
                        //街か城がある場合.
                        if (settlement != null)
                        {
                            //AddSetBehaviorScoreでスコアを加算する.
                            partyThinkParams.AddSetBehaviorScore(new AIBehaviorTuple(settlement, AiBehavior.GoToSettlement, false), oldAITuple.Item2 + 1f);
                        }
                    }
                }
            }

            //解散パーティの最寄りの街か城を取得する.
            static Settlement GetNearestTownOrCastle(MobileParty party, PartyThinkParams partyThinkParams, out ValueTuple<AIBehaviorTuple, float> scoreTuple)
            {
                //スコア0のタプル生成.
                scoreTuple = new ValueTuple<AIBehaviorTuple, float>(default(AIBehaviorTuple), 0f);

                //Settlement型の変数生成null.
                Settlement settlement = null;

                //partyThinkParamsのAIBehaviorScoresを対象.
                //タプル中のfloatのItem2でソート.
                //オーダーで降順ソート.
                foreach (var scoreItem in partyThinkParams.AIBehaviorScores.OrderByDescending(x => x.Item2))
                {
                    //最高スコアの行動が村への移動でない場合は終了.
                    if (scoreItem.Item1.AiBehavior != AiBehavior.GoToSettlement || !(scoreItem.Item1.Party as Settlement).IsVillage)
                    {
                        // Only the top-scored choice is examined. If it is not a trip to a
                        // village, the loop ends with settlement null and the zero-score tuple.
                        break;
                    }

                    //包囲されておらず、敵対していない最寄りの街.
                    Settlement town = SettlementHelper.FindNearestTown(x => !x.IsUnderSiege && !FactionManager.IsAtWarAgainstFaction(party.MapFaction, x.MapFaction), party);
                    //包囲されておらず、敵対していない最寄りの城.
                    Settlement castle = SettlementHelper.FindNearestCastle(x => !x.IsUnderSiege && !FactionManager.IsAtWarAgainstFaction(party.MapFaction, x.MapFaction), party);
                    //スコアの更新.
                    scoreTuple = scoreItem;
                    //城と街の内パーティから近いものを取得.
                    settlement = GetMinDistance(party, town, castle);

                    // The loop always stops after its first item, and an empty score list leaves
                    // settlement null.
                    break;
                }

                return settlement;
            }

            //setlementがnullでない場合にタプルのリスト生成、setlementからパーティの位置の距離二乗を取得、setlementとともに追加.
            //初期値から、小さいタプルを場所とともに更新して返却.
            static Settlement GetMinDistance(MobileParty mobileParty, params Settlement[] settlements)
            {
                //setlment型とfloat型の2のタプルのリスト.
                List<(Settlement, float)> list = new List<(Settlement, float)>();

                foreach (var settlement in settlements)
                {
                    // Null arguments are skipped, so when the town or castle is missing, the other
                    // is the only candidate.
                    if (settlement != null)
                    {
                        //パーティの位置からの直線距離二乗とともに追加.
                        list.Add((settlement, mobileParty.Position2D.DistanceSquared(settlement.GatePosition)));
                    }
                }

                (Settlement, float) nearest = (null, 99999f);

                // Distances are squared, and the starting bound is 99999. A settlement whose
                // squared distance is 99999 or more, about 316 map units away, is never picked.
                foreach (var item in list)
                {
                    if (item.Item2 < nearest.Item2)
                    {
                        nearest = item;
                    }
                }

                // Null when both inputs were null or every candidate was beyond that bound.
                return nearest.Item1;
            }

            static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(PartyAIOverhaulCommands.Utils.FlattenException(__exception));
                }
            }
        }
    }
}
