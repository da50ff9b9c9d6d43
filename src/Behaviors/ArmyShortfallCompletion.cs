/*
 * Keeps per-hero army records in four static dictionaries keyed by a hero's StringId: when the
 * member list was last refreshed, a copy of the member parties, a rejoin flag and a dispersal
 * reason. While an army exists, callers refresh the member copy, either at once or after a day
 * threshold has passed, and remove parties that leave it. When the army breaks up, they set the
 * reason and the rejoin flag. ExecuteReJoin later reads that hero's member copy. Once every
 * recorded party except the hero's own has left the hero's army, it makes an army for the hero if
 * there is none and sends the surviving player-clan parties back to escort it. InitAll empties all
 * four dictionaries.
 */
using System.Linq;
using PartyAIOverhaulCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using System.Collections.Generic;
using TaleWorlds.Localization;
using System;
using TaleWorlds.Library;
using static TaleWorlds.CampaignSystem.Army;
using HarmonyLib;
using System.Windows.Forms;
#region MyArmyExtension
namespace PartyAiOverhaulAndCommands.Behaviors
{
    /// <summary>
    /// Every method here reads or writes the static dictionaries declared at the end of the class.
    /// For Army arguments the key is the leader hero's StringId, so an army and its leader share
    /// one entry.
    /// </summary>
    public static class MyArmyExtension
    {
        /// <summary>
        /// 以下、既存の作戦が残っている場合、新しいゲーム開始時に問題が発生した
        /// </summary>
        //--------------------------------------------------------------------------------
        // ゲーム開始時の初期化
        public static void InitAll()
        {
            // The dictionaries are static and last as long as the loaded assembly, so entries from
            // an earlier campaign remain until this runs.
            ArmyDictionary.Clear();
            ArmyMember.Clear();
            IsReJoin.Clear();
            ReasonDictionary.Clear();
        }

        //------------------------------------------------------------------------------------
        // 作戦が作成されたら参加パーティリストのクリア
        public static void ClearMemberList(this Army target)
        {
            // Nothing is stored unless the army has a leader party with a named leader hero. A new
            // empty list replaces the entry instead of the old list being emptied, so a list
            // handed out earlier by GetPartyMember keeps its contents.
            if (target?.LeaderParty is null) return;
            if (target.LeaderParty.LeaderHero is null) return;
            if (target.LeaderParty.LeaderHero.Name is null) return;
            ArmyMember[target.LeaderParty.LeaderHero.StringId] = new List<MobileParty>();
        }
        //----------------------------------------------------------------------------------
        // 作戦が解散されたら参加パーティリストのクリア
        public static void ClearMemberList(this Hero hero)
        {
            // Writes the same entry that the Army overload uses for this hero as leader, so this
            // can reset an army's record after the army itself is gone.
            if (hero is null) return;
            if (hero.Name is null) return;
            ArmyMember[hero.StringId] = new List<MobileParty>();
        }
        //------------------------------------------------------------------------------------------
        // 作戦発足から一定間隔ごとに参加パーティリストの更新
        public static void RefreshMemberList(this Army target)
        {
            if (target is null) return;
            if (target.Parties is null) return;
            if (target.LeaderParty is null) return;
            if (target.LeaderParty.LeaderHero is null) return;
            if (target.LeaderParty.LeaderHero.Name is null) return;
            // The interval clock restarts first, so a later RecordPartyMember call with a positive
            // threshold waits that many days before taking another copy. ToList copies the
            // parties, so later changes to the live army do not alter the stored list.
            target.SetArmyIntervalStartTime();
            ArmyMember[target.LeaderParty.LeaderHero.StringId] = target.Parties.ToList();
        }
        //------------------------------------------------------------------------------------
        // 作戦から離脱したら、参加パーティリストから離脱したパーティを除外
        public static void RemoveMemberList(this Army target, Hero hero)
        {
            // Expects target to have a leader party with a leader hero. Find gives the first
            // recorded party led by hero, or null when there is none, and in that case Remove
            // changes nothing.
            if (ArmyMember.TryGetValue(target.LeaderParty.LeaderHero.StringId, out var list))
            {
                list.Remove(list.Find(x =>  x.LeaderHero == hero));
            }
        }
        //------------------------------------------------------------------------------------
        // 作戦の状態更新経過時間を記録
        public static CampaignTime SetArmyIntervalStartTime(this Army target)
        {
            // Also expects a leader hero. The stored value is read back and returned, so it equals
            // CampaignTime.Now at the moment of the call.
            ArmyDictionary[target.LeaderParty.LeaderHero.StringId] = CampaignTime.Now;
            return ArmyDictionary[target.LeaderParty.LeaderHero.StringId];
        }
        //----------------------------------------------------------------------------------
        // 作戦の状態更新経過時間をゲーム開始日時と比較して日付計算
        public static int GetDaysUntilNow(this Army target)
        {
            if (target is null)
                return 0;
            if (target.LeaderParty is null)
                return 0;
            if (target.LeaderParty.LeaderHero is null)
                return 0;
            if (target.LeaderParty.LeaderHero.Name is null)
                return 0;
            // The int cast truncates, so 2.9 elapsed days reads as 2. An army whose clock was
            // never started reads as 0, the same as the null cases.
            if (ArmyDictionary.TryGetValue(target.LeaderParty.LeaderHero.StringId, out var value))
                return (int)value.ElapsedDaysUntilNow;
            //参照のみ…
            else
                return 0;
        }
        //----------------------------------------------------------------------------------
        // 参加記録の状態でパーティリストを更新
        public static void RecordPartyMember(this Army target,int days)
        {
            //-----------------------------------------------------
            if (target is null) return;
            if (target.Parties is null) return;
            //----------------------------------------------------
            if(target.GetDaysUntilNow() >= days)
            {
                // With days = 3, a clock started 3.4 days ago gives 3, so the copy is replaced and
                // the clock restarts; at 2.9 days it gives 2 and nothing changes. With no clock
                // entry the count is 0, so for thresholds above 0 nothing is recorded until a
                // clock exists. A threshold of 0 or less takes a copy on every call.
                ArmyMember[target.LeaderParty.LeaderHero.StringId] = target.Parties.ToList();
                target.SetArmyIntervalStartTime();
             }
        }
        //----------------------------------------------------
        //　パーティメンバー記録を取得して返す
        public static List<MobileParty> GetPartyMember(this Army target)
        {
            // Returns the stored list itself, so a caller that changes it changes the record. A
            // missing entry gives a new empty list, which is not stored.
            if (ArmyMember.TryGetValue(target.LeaderParty.LeaderHero.StringId, out var partyList))
                return partyList;
            else
                return new List<MobileParty>();
        }
        //----------------------------------------------------
        // 離脱したヒーローのパーティを作戦が解散したときのパーティメンバー記録から取得
        public static List<MobileParty> GetArmyFormerMember(this Hero hero)
        {
            // The same lookup keyed by the hero directly, usable when there is no longer an Army
            // object to reach the leader through.
            if (ArmyMember.TryGetValue(hero.StringId, out var partyList))
                return partyList;
            else
                return new List<MobileParty>();
        }
        //------------------------------------------------------
        // 作戦解散理由の設定
        public static void SetArmyDispersionReason(this Army army, ArmyDispersionReason reason)
        {
            // Both overloads write the leader hero's entry, so the latest reason set for that hero
            // wins.
            ReasonDictionary[army.LeaderParty.LeaderHero.StringId] = reason;
        }
        public static void SetArmyDispersionReason(this Hero hero, ArmyDispersionReason reason)
        {
            ReasonDictionary[hero.StringId] = reason;
        }
        // 作戦解散理由の取得
        public static ArmyDispersionReason GetArmyDispersionReason(this Hero hero)
        {
            // A hero with no recorded reason gets Unknown.
            if (ReasonDictionary.TryGetValue(hero.StringId, out var reason))
                return reason;
            else
                return ArmyDispersionReason.Unknown;
        }
        // 再結集行動フラグの設定
        public static void SetReJoinArmyFlg(this Hero hero, bool flg)
        {
            // ExecuteReJoin reads this flag and sets it back to false once it acts.
            IsReJoin[hero.StringId] = flg;
        }
        //------------------------------------------------------
        // 作戦再結集行動
        // 再結集フラグが立っていて、記録された分隊がすべて作戦から離脱していれば、
        // リーダーが生存かつ収監されていない場合に分隊を作戦へ再結集させる
        // それ以外は参加パーティ記録をクリアする
        public static void ExecuteReJoin(this Hero hero)
        {
            // A missing or false flag ends the call with the member copy untouched.
            if (!IsReJoin.TryGetValue(hero.StringId, out var flg))
                return;
            if (!flg)
                return;
            // While any recorded party still sits in an army led by a hero with this hero's Name,
            // the call returns with the flag still set, so a later call tries again.
            if (!CheckMemberLeaveArmy(hero))
                return;
            if (CheckAliveNoPrisoner(hero))
            {
                // After a rejoin the flag is cleared but the member copy is kept.
                GoReJoinArmy(hero);
                InformationManager.DisplayMessage(new InformationMessage(hero.Name + " : reassemble an army", Colors.Green));
                SetReJoinArmyFlg(hero, false);
                return;
            }
            // A dead or captive hero gets no army back, so the member copy is emptied and the flag
            // cleared, and later calls do nothing.
            hero.ClearMemberList();
            SetReJoinArmyFlg(hero, false);
        }
        private static void GoReJoinArmy(Hero hero)
        {
            // Only player-clan parties whose leader is alive, free and still leading the party
            // they belong to are brought back. Null entries fail the clan check and are skipped.
            foreach (var data in hero.GetArmyFormerMember())
            {
                if (data?.ActualClan != Clan.PlayerClan)
                    continue;
                if (!CheckAliveNoPrisoner(data.LeaderHero))
                    continue;
                // The Name comparison checks whether the member's leader heads their current party
                // rather than travelling in someone else's.
                if (data.LeaderHero.PartyBelongedTo.LeaderHero.Name != data.LeaderHero.Name)
                    continue;
                ReJoinArmy(data, hero);
            }
        }
        private static bool CheckMemberLeaveArmy(Hero hero)
        {
            // Starts as true, so an empty member copy counts as everyone having left. The loop
            // skips the hero's own party and stops at the first party still in the hero's army.
            bool flg = true;
            foreach (var data in hero.GetArmyFormerMember())
            {
                if (data == hero.PartyBelongedTo)
                    continue;
                flg = CheckLeaveArmy(data, hero);
                if (!flg)
                    break;
            }
            return flg;
        }
        private static bool CheckLeaveArmy(MobileParty party, Hero hero)
        {
            // A party counts as gone when it is null, has no army, or its army's leader hero has a
            // different Name. An army with no leader party or leader hero counts as not left.
            if (party?.Army is null || (party.Army.LeaderParty != null && party.Army.LeaderParty.LeaderHero != null && party.Army.LeaderParty.LeaderHero.Name != hero.Name))
                return true;
            else
                return false;
        }
        private static bool CheckAliveNoPrisoner(Hero hero)
        {
            // True only for a non-null hero who is alive and not a prisoner.
            if (!(hero is null || !hero.IsAlive || hero.IsPrisoner))
                return true;
            else
                return false;
        }
        private static void ReJoinArmy(MobileParty party, Hero hero)
        {
            // The hero's own party is skipped, because it is the party the others escort.
            if (party.LeaderHero == hero)
                return;
            // Requests leaving any running player encounter before armies change.
            if (PlayerEncounter.Current != null)
                PlayerEncounter.LeaveEncounter = true;
            // The first member processed creates the army if the hero's party has none, gathering
            // at the hero's home settlement as a patrolling army. Mercenaries and clans without a
            // kingdom go through the local CreateArmy, others through their kingdom. Later members
            // find that army and reuse it.
            if (hero.PartyBelongedTo.Army is null)
            {
                if (Clan.PlayerClan.IsUnderMercenaryService || Clan.PlayerClan.Kingdom == null)
                    CreateArmy(hero, hero.HomeSettlement, ArmyTypes.Patrolling);
                else
                    Clan.PlayerClan.Kingdom.CreateArmy(hero, hero.HomeSettlement, ArmyTypes.Patrolling);
                // If creation produced no army, this member is not attached.
                if (hero.PartyBelongedTo.Army is null)
                    return;
                // Starts the interval clock for the new army, so RecordPartyMember counts days
                // from now.
                hero.PartyBelongedTo.Army.SetArmyIntervalStartTime();
            }
            // The army's kingdom is set to the player clan's kingdom, which is null for a clan
            // without one.
            if (hero.PartyBelongedTo.Army?.Kingdom != Clan.PlayerClan.Kingdom)
                hero.PartyBelongedTo.Army.Kingdom = Clan.PlayerClan.Kingdom;
            // cancelOrder is called on the member's leader before the party is attached and told
            // to escort the hero's party. Cohesion is then put back to 100 for every member added.
            party.LeaderHero.cancelOrder();
            party.Army = hero.PartyBelongedTo.Army;
            SetPartyAiAction.GetActionForEscortingParty(party, hero.PartyBelongedTo);
            hero.PartyBelongedTo.Army.Cohesion =100.0f;
        }
        private static void CreateArmy(Hero armyLeader, Settlement target, ArmyTypes selectedArmyType)
        {
            // An inactive leader gets no army.
            if (!armyLeader.IsActive)
                return;
            if (armyLeader?.PartyBelongedTo.LeaderHero != null)
            {
                // The army is built with no kingdom and set to gather at target. OnArmyCreated on
                // the event dispatcher is then looked up through Harmony's Traverse and called
                // with the new army. If no such method exists, a message box is shown instead.
                Army army = new Army(null, armyLeader.PartyBelongedTo, selectedArmyType)
                {
                    AIBehavior = Army.AIBehaviorFlags.Gathering
                };
                army.Gather(target);
                var ev = Traverse.Create(CampaignEventDispatcher.Instance).Method("OnArmyCreated", new Type[] { typeof(Army) });
                if (ev.MethodExists())
                    ev.GetValue(new object[] { army });
                else
                    MessageBox.Show("Party AI Overhaul and Commands: Cannot find dispatch method OnArmyCreated, needs update.");
            }
            // For the main hero, the one MapState among the game states is told that the main
            // party now has an army.
            if (armyLeader == Hero.MainHero)
            {
                if (!(Game.Current.GameStateManager.GameStates.Single(state => state is MapState) is MapState mapState))
                    return;
                mapState.OnArmyCreated(MobileParty.MainParty);
            }
        }
        // プレイヤーのために作戦を作る
        public static void CreatePlayerArmy(this Hero hero)
        {
            // Same creation path as ReJoinArmy, but only for the main hero and without adding any
            // member parties.
            if (hero != Hero.MainHero)
                return;
            if (PlayerEncounter.Current != null)
                PlayerEncounter.LeaveEncounter = true;
            if (hero.PartyBelongedTo.Army is null)
            {
                if (Clan.PlayerClan.IsUnderMercenaryService || Clan.PlayerClan.Kingdom == null)
                    CreateArmy(hero, hero.HomeSettlement, ArmyTypes.Patrolling);
                else
                    Clan.PlayerClan.Kingdom.CreateArmy(hero, hero.HomeSettlement, ArmyTypes.Patrolling);
                if (hero.PartyBelongedTo.Army is null)
                    return;
                hero.PartyBelongedTo.Army.SetArmyIntervalStartTime();
            }
            if (hero.PartyBelongedTo.Army?.Kingdom != Clan.PlayerClan.Kingdom)
                hero.PartyBelongedTo.Army.Kingdom = Clan.PlayerClan.Kingdom;
        }
        //-------------------------------------------------------------
        //   1.作戦記録用
        //   2.作戦参加者記録用
        //   3.再結集要請記録用
        //   4.作戦解散理由用
        //   〇インスタンスに依存せず、キーを設定して値を保存
        // 作戦の状態更新の経過時間
        private static Dictionary<string, CampaignTime> ArmyDictionary { get; set; } = new Dictionary<string, CampaignTime>();
        // 作戦による進軍編成記録
        private static Dictionary<string, List<MobileParty>> ArmyMember { get; set; } = new Dictionary<string, List<MobileParty>>();
        // 再結集フラグ　true：可能   false：不可能
        private static Dictionary<string, bool> IsReJoin { get; set; } = new Dictionary<string, bool>();
        // 作戦解散理由ジャーナル
        private static Dictionary<string, ArmyDispersionReason> ReasonDictionary { get; set; } = new Dictionary<string, ArmyDispersionReason>();
    }
}
#endregion
