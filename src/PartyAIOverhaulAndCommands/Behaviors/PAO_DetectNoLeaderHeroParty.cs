/*
 * Traces how lord parties end up without a leader hero, for debugging. When the
 * DebugNoLeaderHeroParty setting is on, FunctionON hooks four places where a lord party's leader
 * can be set: ChangePartyLeader, the two-hero LordPartyComponent constructor, CreateLordParty, and
 * reflective field writes. Each hook forwards to one shared Postfix, which records the party and
 * the current stack trace in static collections under a mutex. Once a day, OnDailyTick walks the
 * recorded parties and writes a report, with the stored traces, for those still leaderless through
 * Harmony's FileLog. It drops parties that have gained a leader or gone inactive.
 */
using HarmonyLib;
using PartyAIOverhaulCommands.src.Behaviours;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.DotNet;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_DetectNoLeaderHeroParty : CampaignBehaviorBase
    {
        /// <summary>
        /// Held while the daily report is built and written, so each report goes out as one block.
        /// It is separate from the mutex that the recording Postfix takes.
        /// </summary>
        private static Mutex logMutex = new Mutex();

        public static PAO_DetectNoLeaderHeroParty Instance { get; private set; }

        /// <summary>
        /// Replaces any earlier Instance and patches at once, so a second Init runs FunctionON
        /// again on a new object.
        /// </summary>
        public static PAO_DetectNoLeaderHeroParty Init()
        {
            Instance = new PAO_DetectNoLeaderHeroParty();

            Instance?.FunctionON();
            
            return Instance;
        }
        /// <summary>
        /// Unpatches but keeps Instance, which is returned unchanged.
        /// </summary>
        public static PAO_DetectNoLeaderHeroParty End()
        {
            Instance?.FunctionOFF();
            
            return Instance;
        }

        //Harmonyパッチ適用
        public void FunctionON()
        {
            //デバッグメッセージ表示・ログ出力設定されているか？
            if (PartyAIOverhaulCommands.Config.Value.DebugNoLeaderHeroParty)
            {
                //Harmony変数生成
                Harmony harmony = new Harmony("mod.brasalio.bannerlord");

                //パッチが適用されているか判定
                if (!PAO_ChangePartyLeaderPatch.IsCheckPatch(harmony))
                {
                    //パッチ適用
                    PAO_ChangePartyLeaderPatch.ManualPatch(harmony);
                    // The ChangePartyLeader patch alone serves as the applied-or-not flag. The
                    // other three are applied only together with it, and FunctionOFF removes them
                    // only together with it.
                    PAO_LordPartyComponetConstructorPatch.ManualPatch(harmony);
                    PAO_CreateLordPartyPatch.ManualPatch(harmony);
                    PAO_FieldInfoSetValuePatch2.ManualPatch(harmony);

                    // Clears traces, the leaderless set and the per-party lists, so a new patch
                    // session starts with no records from an earlier one.
                    PAO_ChangePartyLeaderPatch.Init();
                }
            }
        }

        //Harmonyパッチ解除
        public void FunctionOFF()
        {
            //Harmony変数生成
            Harmony harmony = new Harmony("mod.brasalio.bannerlord");

            //パッチ適用中か判定
            if (PAO_ChangePartyLeaderPatch.IsCheckPatch(harmony))
            {
                //パッチ解除
                PAO_ChangePartyLeaderPatch.UnManualPatch(harmony);
                // Runs whether or not the debug setting is on, so End still removes patches that
                // were applied while it was on.
                PAO_LordPartyComponetConstructorPatch.UnManualPatch(harmony);
                PAO_CreateLordPartyPatch.UnManualPatch(harmony);
                PAO_FieldInfoSetValuePatch2.UnManualPatch(harmony);
            }
        }

        public override void RegisterEvents()
        {
            // Only the daily report is event-driven. Recording happens in the Harmony postfixes,
            // not through campaign events.
            CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, OnDailyTick);
        }

        public override void SyncData(IDataStore dataStore)
        {
            // Reads IsLoading and discards it, so none of the recorded parties or traces are saved
            // with the game. They exist only in the static collections.
            _ = dataStore.IsLoading;
        }

        void OnDailyTick()
        {
            //デバッグメッセージ表示・ログ出力設定されているか？
            if (PartyAIOverhaulCommands.Config.Value.DebugNoLeaderHeroParty)
            {
                logMutex.WaitOne();

                StringBuilder sb = new StringBuilder();
                // The header is kept in a variable so its length can later show whether any party
                // section followed it.
                string strCampaignNow = "--------------------------- " + CampaignTime.Now.ToString() + " ---------------------------";
                sb.AppendLine(strCampaignNow);

                // Iterates a copy because parties are removed from NoLeaderPartyList inside the
                // loop, and changing a HashSet while enumerating it directly would throw.
                foreach (MobileParty mobileParty in PAO_ChangePartyLeaderPatch.NoLeaderPartyList.ToList())
                {
                    // Parties are not reported if they are disbanding, waiting for disband, owned
                    // by a dead hero, or ones for which
                    // PartyAICommandsBehavior.Instance.FindTeleportParty returns true. Unless
                    // inactive, these stay in the set and are checked again the next day.
                    if (mobileParty != null && mobileParty.IsActive && !mobileParty.IsDisbanding && !PartyAICommandsBehavior.Instance.FindTeleportParty(mobileParty))
                    {
                        // A party with no owner still qualifies; only a dead owner skips it.
                        if (mobileParty.Owner == null || !mobileParty.Owner.IsDead)
                        {
                            if (!Campaign.Current.GetCampaignBehavior<DisbandPartyCampaignBehavior>().IsPartyWaitingForDisband(mobileParty))
                            {
                                // The leader is read again because the party was added when a null
                                // leader was seen, and a later assignment may have filled it.
                                if (mobileParty.LeaderHero == null)
                                {
                                    sb.AppendLine("** The mod has found a party of lords with no leader hero **");
                                    // Each name is guarded separately, printing an empty string or
                                    // null instead of throwing.
                                    sb.AppendLine("MobilePartyName : " + (mobileParty.Name == null ? "" : mobileParty.Name.ToString()));
                                    sb.AppendLine("     LeaderHero : " + (mobileParty.LeaderHero == null || mobileParty.LeaderHero.Name == null ? "null" : mobileParty.LeaderHero.Name.ToString()));
                                    sb.AppendLine("          Owner : " + (mobileParty.Owner == null || mobileParty.Owner.Name == null ? "null" : mobileParty.Owner.Name.ToString()));
                                    sb.AppendLine("           Clan : " + (mobileParty.ActualClan == null || mobileParty.ActualClan.Name == null ? "null" : mobileParty.ActualClan.Name.ToString() + (mobileParty.ActualClan == Clan.PlayerClan ? " (PlayerClan)" : "")));
                                    sb.AppendLine("        Kingdom : " + (mobileParty.ActualClan == null || mobileParty.ActualClan.Kingdom == null || mobileParty.ActualClan.Kingdom.Name == null ? "null" : mobileParty.ActualClan.Kingdom.Name.ToString()));
                                    sb.AppendLine("       StringID : " + mobileParty.StringId);
                                    sb.AppendLine("");

                                    // Every party in NoLeaderPartyList also has an entry here,
                                    // because Postfix adds to both under the same mutex and Init
                                    // clears both together. The entry holds every recorded leader
                                    // assignment for the party, not only the null ones.
                                    foreach (var sbLine in PAO_ChangePartyLeaderPatch.PartyCallListDictionary[mobileParty])
                                    {
                                        sb.AppendLine(sbLine);
                                        sb.AppendLine();
                                    }
                                }
                                else
                                {
                                    // The party has a leader now, so it leaves the set. Its stored
                                    // traces stay in PartyCallListDictionary.
                                    PAO_ChangePartyLeaderPatch.NoLeaderPartyList.Remove(mobileParty);
                                }
                            }
                        }
                    }
                    // This check sits outside the filters above, so an inactive party is dropped
                    // even though it is never reported.
                    if (mobileParty != null && !mobileParty.IsActive)
                    {
                        PAO_ChangePartyLeaderPatch.NoLeaderPartyList.Remove(mobileParty);
                    }
                }

                // AppendLine adds Environment.NewLine after the header, so a report with no party
                // sections is only a few characters longer than strCampaignNow, and the +10 margin
                // skips writing it. For example, a 90-character header plus a two-character
                // newline gives 92, below the threshold of 100.
                if (sb.Length > strCampaignNow.Length + 10)
                {
                    FileLog.Log(sb.ToString());
                }

                logMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Shared recorder. It patches LordPartyComponent.ChangePartyLeader and exposes the static
        /// collections and the Postfix that the other three patch classes forward into.
        /// </summary>
        class PAO_ChangePartyLeaderPatch
        {
            /// <summary>
            /// Method returned by the manual patch. IsCheckPatch and UnManualPatch pass it back to
            /// find this patch again.
            /// </summary>
            private static MethodBase OriginalMethod { get; set; } = null;

            //手動でパッチ適用する。.
            public static void ManualPatch(Harmony harmony)
            {
                //パッチ対象クラスを取得する。.
                Type targetClass = typeof(LordPartyComponent);

                //手動でパッチ適用する。.
                OriginalMethod = HarmonyManualExtension.HarmonyManualPatch(typeof(PAO_ChangePartyLeaderPatch), harmony, targetClass, "ChangePartyLeader", null);
            }
            //手動でパッチ削除する。
            public static void UnManualPatch(Harmony harmony)
            {
                HarmonyManualExtension.UnHarmonyManualPatch(typeof(PAO_ChangePartyLeaderPatch), harmony, OriginalMethod);
            }
            //手動でパッチが追加されるかチェックする。
            public static bool IsCheckPatch(Harmony harmony)
            {
                return HarmonyManualExtension.IsHarmonyCheckPatch(typeof(PAO_ChangePartyLeaderPatch), harmony, OriginalMethod);
            }

            /// <summary>
            /// Taken by Postfix for the whole time it updates the collections below.
            /// </summary>
            static Mutex mutex = new Mutex();

            public static void Init()
            {
                CallList.Clear();
                NoLeaderPartyList.Clear();
                PartyCallListDictionary.Clear();
            }

            /// <summary>
            /// Stack traces already written as a general trace. A null-leader call path is logged
            /// immediately only the first time it appears.
            /// </summary>
            static HashSet<string> CallList = new HashSet<string>();
            /// <summary>
            /// Lord parties that were given a null leader at some point. Postfix fills this set and
            /// OnDailyTick prunes it.
            /// </summary>
            public static HashSet<MobileParty> NoLeaderPartyList = new HashSet<MobileParty>();
            /// <summary>
            /// Every recorded leader assignment for each lord party, null or not. Each entry is a
            /// header line with the campaign time, followed by the stack trace.
            /// </summary>
            public static Dictionary<MobileParty, List<string>> PartyCallListDictionary = new Dictionary<MobileParty, List<string>>();

            //メソッドに対するパッチを作成する.
            public static void Postfix(PartyComponent __instance, Hero newLeader)
            {
                //引数instanceがnullでなく、領主パーティであるか
                if (__instance != null && __instance.MobileParty != null && __instance.MobileParty.IsLordParty)
                {
                    // Non-lord components passed in by the reflection and creation hooks never get
                    // here, so they are ignored without taking the lock.
                    mutex.WaitOne();

                    //newLeaderがnullの場合
                    if (newLeader == null)
                    {
                        StringBuilder sb = new StringBuilder();

                        //スタックトレースを取得する。
                        string strTrace = Managed.GetStackTraceStr(0);
                        // The trace string is the dedup key. A call path seen before adds nothing
                        // to the log here, though it is still stored per party below.
                        if (!CallList.Contains(strTrace))
                        {
                            //新しい文字列を作って追加
                            CallList.Add(strTrace);

                            sb.AppendLine(strTrace);
                            sb.AppendLine();
                            // Written immediately rather than in the daily report. It is tagged
                            // with the party name, the leader the party reports at this moment,
                            // and its string id.
                            FileLog.Log("**StackTrace (General type) : " + (__instance.MobileParty.Name == null ? "" : __instance.MobileParty.Name.ToString()) + " : " + (__instance.MobileParty.LeaderHero != null ? __instance.MobileParty.LeaderHero.Name.ToString() : "null") + " : " + __instance.MobileParty.StringId + Environment.NewLine + sb.ToString());
                        }
                    }
                    //リーダー不在パーティとして記録
                    if (newLeader == null)
                    {
                        // The set keeps one entry per party, however many null assignments that
                        // party receives.
                        NoLeaderPartyList.Add(__instance.MobileParty);
                    }

                    // Unlike the general trace, this one is stored for every call, whether the
                    // leader is null or not, and it carries the campaign time.
                    string strFirst = "**StackTrace : " + (__instance.MobileParty.Name == null ? "" : __instance.MobileParty.Name.ToString()) + " : " + (__instance.MobileParty.LeaderHero != null ? __instance.MobileParty.LeaderHero.Name.ToString() : "null") + " : " + __instance.MobileParty.StringId + " : " + CampaignTime.Now.ToString();
                    string strTrace2 = Managed.GetStackTraceStr(0);

                    SavePartyCallList(__instance.MobileParty, strFirst + Environment.NewLine + strTrace2);

                    mutex.ReleaseMutex();
                }
            }

            /// <summary>
            /// Creates the party's list on first use, then appends, so the traces stay in call
            /// order.
            /// </summary>
            static void SavePartyCallList(MobileParty mobileParty, string trace)
            {
                if (!PartyCallListDictionary.TryGetValue(mobileParty, out var _))
                {
                    PartyCallListDictionary[mobileParty] = new List<string>();
                }

                PartyCallListDictionary[mobileParty].Add(trace);
            }

            /// <summary>
            /// Harmony finalizer. When the patched call or its patches throw, it shows the
            /// flattened exception text in a message box.
            /// </summary>
            static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(PartyAIOverhaulCommands.Utils.FlattenException(__exception));
                }
            }
        }

        /// <summary>
        /// Hooks the two-hero LordPartyComponent constructor, so a party component built without a
        /// leader is recorded as soon as it exists.
        /// </summary>
        class PAO_LordPartyComponetConstructorPatch
        {
            //手動でパッチ適用する。.
            public static void ManualPatch(Harmony harmony)
            {
                //パッチ対象クラスを取得する。.
                Type targetClass = typeof(LordPartyComponent);

                //手動でパッチ適用する。.
                HarmonyManualExtension.HarmonyManualPatch(typeof(PAO_LordPartyComponetConstructorPatch), harmony, targetClass, "LordPartyComponent", new[] { typeof(Hero), typeof(Hero) });
            }
            //手動でパッチ削除する。
            public static void UnManualPatch(Harmony harmony)
            {
                //パッチ対象クラスを取得する。.
                Type targetClass = typeof(LordPartyComponent);

                // The unpatch resolves the target again by type, name and parameter types, rather
                // than from a stored method as the ChangePartyLeader patch does.
                HarmonyManualExtension.UnHarmonyManualPatch(typeof(PAO_LordPartyComponetConstructorPatch), harmony, targetClass, "LordPartyComponent", new[] { typeof(Hero), typeof(Hero) });
            }

            // __instanceと命名することでインスタンスが取れる
            static void Postfix(LordPartyComponent __instance, Hero owner, Hero leader)
            {
                // The owner argument is ignored; only leader decides whether the party counts as
                // leaderless.
                PAO_ChangePartyLeaderPatch.Postfix(__instance, leader);
            }

            static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(PartyAIOverhaulCommands.Utils.FlattenException(__exception));
                }
            }
        }

        /// <summary>
        /// Hooks CreateLordParty and records the created party using its partyLeader argument, not
        /// its hero argument.
        /// </summary>
        class PAO_CreateLordPartyPatch
        {
            //手動でパッチ適用する。.
            public static void ManualPatch(Harmony harmony)
            {
                //パッチ対象クラスを取得する。.
                Type targetClass = typeof(LordPartyComponent);

                //手動でパッチ適用する。.
                HarmonyManualExtension.HarmonyManualPatch(typeof(PAO_CreateLordPartyPatch), harmony, targetClass, "CreateLordParty", null);
            }
            //手動でパッチ削除する。
            public static void UnManualPatch(Harmony harmony)
            {
                //パッチ対象クラスを取得する。.
                Type targetClass = typeof(LordPartyComponent);

                HarmonyManualExtension.UnHarmonyManualPatch(typeof(PAO_CreateLordPartyPatch), harmony, targetClass, "CreateLordParty", null);
            }

            private static void Postfix(MobileParty __result, string stringId, Hero hero, Vec2 position, float spawnRadius, Settlement spawnSettlement, Hero partyLeader)
            {
                // __result is the party CreateLordParty returned. Its PartyComponent is handed on,
                // and Postfix ignores it unless the party is a lord party.
                PAO_ChangePartyLeaderPatch.Postfix(__result.PartyComponent, partyLeader);
            }

            static void Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    MessageBox.Show(PartyAIOverhaulCommands.Utils.FlattenException(__exception));
                }
            }
        }

        /// <summary>
        /// Hooks the runtime FieldInfo.SetValue, so writes into LordPartyComponent fields made
        /// through reflection are recorded too.
        /// </summary>
        public class PAO_FieldInfoSetValuePatch2
        {
            //手動でパッチ適用する。.
            public static void ManualPatch(Harmony harmony)
            {
                // RtFieldInfo is not a public type, so it is looked up by its name.
                Type targetClass = AccessTools.TypeByName("System.Reflection.RtFieldInfo");

                HarmonyManualExtension.HarmonyManualPatch(typeof(PAO_FieldInfoSetValuePatch2), harmony, targetClass, "SetValue", new[] { typeof(object), typeof(object), typeof(BindingFlags), typeof(Binder), typeof(CultureInfo) });
            }
            //手動でパッチ解除する。
            public static void UnManualPatch(Harmony harmony)
            {
                Type targetClass = AccessTools.TypeByName("System.Reflection.RtFieldInfo");

                HarmonyManualExtension.UnHarmonyManualPatch(typeof(PAO_FieldInfoSetValuePatch2), harmony, targetClass, "SetValue", new[] { typeof(object), typeof(object), typeof(BindingFlags), typeof(Binder), typeof(CultureInfo) });
            }

            /// <summary>
            /// Runs after every reflective field write made through this method, and any field of a
            /// LordPartyComponent counts. A value that is not a Hero becomes null through the as
            /// cast, so such a write is recorded as a null leader.
            /// </summary>
            static void Postfix(object obj, object value, BindingFlags invokeAttr, Binder binder, CultureInfo culture)
            {
                //対象がLordPartyComponentの場合.
                if (obj is LordPartyComponent)
                {
                    //value に追跡する
                    PAO_ChangePartyLeaderPatch.Postfix(obj as LordPartyComponent, value as Hero);
                }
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
