/*
 * Releases chosen heroes right after they are taken prisoner. Heroes are added to ReleaseHeroList
 * through AddReleaseHero. When the HeroPrisonerTaken event fires for one of them and the capturer
 * has a leader hero, OnHeroPrisonerTaken frees the prisoner, shows a message naming both lords,
 * and removes one list entry for that hero. RegisterEvents moves the event's first listener node
 * to the end of its listener list.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using HarmonyLib;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_DontTakeHeroesPrisoner : CampaignBehaviorBase
    {
        public static PAO_DontTakeHeroesPrisoner Instance { get; private set; }

        public static PAO_DontTakeHeroesPrisoner Init()
        {
            Instance = new PAO_DontTakeHeroesPrisoner();
            return Instance;
        }

        public override void RegisterEvents()
        {
            //捕虜獲得イベントにハンドラーを追加
            CampaignEvents.HeroPrisonerTaken.AddNonSerializedListener(this, new Action<PartyBase, Hero>(OnHeroPrisonerTaken));

            //ハンドラーの並び順を変更
            MoveLastToFirst(CampaignEvents.HeroPrisonerTaken);
        }

        //イベントのハンドラー連結リストの先頭の要素を末尾に移動するメソッド
        void MoveLastToFirst<T1, T2>(IMbEvent<T1, T2> mbEvent) where T1 : class where T2 : class
        {
            //先頭のハンドラー保持オブジェクト
            var firstHandler = Traverse.Create(mbEvent).Field("_nonSerializedListenerList").GetValue();

            //末尾のハンドラー保持オブジェクト（先頭から辿る）
            object lastHandler = firstHandler;

            //二番目のハンドラー保持オブジェクト
            object secondHandler = null;

            // Walks the private listener linked list by field name: _nonSerializedListenerList is
            // the head node, and each node's Next points to the following one. The head moves to
            // the tail and the old second node becomes the head. With one node, the tail is the
            // head itself, so it is linked to itself and then unlinked again, leaving the list as
            // it was.
            var nextHandler = Traverse.Create(firstHandler).Field("Next").GetValue();
            if (nextHandler != null)
            {
                secondHandler = nextHandler;
            }

            //nextの参照が終了するまで繰り返し、末尾のハンドラー保持オブジェクトを取得
            while (Traverse.Create(lastHandler).Field("Next").GetValue() != null)
            {
                lastHandler = Traverse.Create(lastHandler).Field("Next").GetValue();
            }

            //末尾のハンドラーの次に先頭のハンドラーを繋ぐ
            Traverse.Create(lastHandler).Field("Next").SetValue(firstHandler);

            //先頭だったハンドラーの次の参照を空に更新
            Traverse.Create(firstHandler).Field("Next").SetValue(null);

            //二番目のハンドラーがある場合
            if (secondHandler != null)
            {
                //二番目のハンドラーをリストの先頭として再代入.
                Traverse.Create(mbEvent).Field("_nonSerializedListenerList").SetValue(secondHandler);
            }
        }

        /// <summary>
        /// ReleaseHeroList is not stored with the game; this only reads IsLoading.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            _ = dataStore.IsLoading;
        }

        void OnHeroPrisonerTaken(PartyBase capturer, Hero prisoner)
        {
            // Captures by parties without a leader hero are ignored. A hero listed twice needs two
            // captures to leave the list, since each release removes one entry.
            if (capturer != null && capturer.LeaderHero != null && prisoner != null && ReleaseHeroList.FindIndex(x => x != null && x == prisoner) >= 0)
            {
                EndCaptivityAction.ApplyByReleasedAfterBattle(prisoner);
                //capturerPartyがなんらかの理由で消失している場合はここは走らない
                InformationManager.DisplayMessage(new InformationMessage($"{GetNotificationText(capturer.LeaderHero, prisoner)}", Color.FromUint(12303104U)));

                //解放済みの要素を削除していく
                RemoveReleaseHero(prisoner);
            }
        }

        /// <summary>
        /// If either name is missing, the variables stay unset and the text is returned with its
        /// placeholders.
        /// </summary>
        TextObject GetNotificationText(Hero leader, Hero prisoner)
        {
            TextObject text = new TextObject("{=pao.prisoner.release.reason.lord}{CAPTURE_LORD} released {PRISONER_LORD} in accordance with the Lord's instructions not to capture the lords.");
            if (leader != null && prisoner != null && leader.Name != null && prisoner.Name != null)
            {
                text.SetTextVariable("CAPTURE_LORD", leader.Name);
                text.SetTextVariable("PRISONER_LORD", prisoner.Name);
            }
            return text;
        }



        //解放対象ヒーローのリスト
        List<Hero> ReleaseHeroList { get; set; } = new List<Hero>();

        public void AddReleaseHero(Hero hero)
        {
            ReleaseHeroList.Add(hero);
        }

        /// <summary>
        /// List.Remove takes out only the first matching entry.
        /// </summary>
        public void RemoveReleaseHero(Hero hero)
        {
            ReleaseHeroList.Remove(hero);
        }
    }
}
