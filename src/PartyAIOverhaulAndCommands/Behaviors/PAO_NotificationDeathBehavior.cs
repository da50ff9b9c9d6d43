/*
 * Keeps the troop limit of a player-clan war party whose leader has died from dropping until a new
 * leader takes over. It then warns the player when the incoming leader's own limit is smaller than
 * the party. Hero-death, teleport and disband events record a per-party override in
 * PAO_PartySizeLimitPatch, whose Harmony postfix on PartyBase.PartySizeLimit returns the stored
 * value instead of the game's figure. The daily tick prunes these overrides and, through
 * TooManyTroopsManager, raises an inquiry when a party taken over by a new leader still exceeds
 * that leader's real limit. Inquiry buttons do not open UI themselves: they queue a conversation
 * partner or a ClanState, and the hourly tick drains one item per queue whenever the map is active
 * and no map event runs. Building the behavior runs the helpers' Init methods through its field
 * initializers, so Init must run before the patches or events touch the static Instance
 * properties.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapNotificationTypes;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.SaveSystem;
using static TaleWorlds.CampaignSystem.Actions.KillCharacterAction;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_NotificationDeathBehavior : CampaignBehaviorBase
    {
        public static PAO_NotificationDeathBehavior Instance { get; private set; } // not serialize

        /// <summary>
        /// Because PAO_PartySizeLimitPatch keeps its dictionary in static properties, Init also
        /// replaces that dictionary with an empty one; any saved contents come back through
        /// SyncData.
        /// </summary>
        public static PAO_NotificationDeathBehavior Init()
        {
            Instance = new PAO_NotificationDeathBehavior();
            PAO_PartySizeLimitPatch.Init();
            return Instance;
        }
        /// <summary>
        /// Each initializer calls the helper's static Init, so constructing a behavior replaces
        /// every helper singleton; these properties keep the objects created at construction time.
        /// </summary>
        private ConversationSystem PartyTalkSystem { get; set; } = ConversationSystem.Init();
        private TooManyTroopsManager TooManyTroopsUtil { get; set; } = TooManyTroopsManager.Init();
        private DeathNotificationSystem DeathNotificationUtil { get; set; } = DeathNotificationSystem.Init();
        private OpenScreenSystem OpenScreenUtil { get; set; } = OpenScreenSystem.Init();
        public override void RegisterEvents()
        {
            // The daily tick prunes the size-limit overrides, and the hourly tick drains the
            // queued conversations and screens.
            CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, new Action(OnDailyTick));
            CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, new Action(HourlyTick));
            // The before-kill handler needs the victim still in its party and the after-kill
            // handler needs it out of one, so the two events split the work.
            CampaignEvents.BeforeHeroKilledEvent.AddNonSerializedListener(this, new Action<Hero, Hero, KillCharacterActionDetail, bool>(OnBeforeHeroKilled));
            CampaignEvents.HeroKilledEvent.AddNonSerializedListener(this, new Action<Hero, Hero, KillCharacterActionDetail, bool>(HeroKilled));
            CampaignEvents.OnGameLoadFinishedEvent.AddNonSerializedListener(this, new Action(OnGameLoadFinished));
            // Teleport and disband callbacks go straight to the static patch class, which seeds a
            // members-plus-one limit for the affected party.
            CampaignEvents.OnHeroTeleportationRequestedEvent.AddNonSerializedListener(this, new Action<Hero, Settlement, MobileParty, TeleportHeroAction.TeleportationDetail>(PAO_PartySizeLimitPatch.OnHeroTeleportationRequested));
            CampaignEvents.OnPartyDisbandStartedEvent.AddNonSerializedListener(this, new Action<MobileParty>(PAO_PartySizeLimitPatch.OnPartyDisbandStarted));
        }
        public override void SyncData(IDataStore dataStore)
        {
            // Only the static size-limit dictionary and the TooManyTroopsManager singleton are
            // written to the save; the conversation and screen queues are not part of it.
            TooManyTroopsManager.Instance.SyncData(dataStore);
            PAO_PartySizeLimitPatch.SyncData(dataStore);
        }

        // The LeaderDiedPartySizeLimit function saves data every day, so LoadOnlySetPartySizeLimit is only needed at game load.
        private void OnGameLoadFinished()
            { PAO_PartySizeLimitPatch.LoadOnlySetPartySizeLimit(); }

        // This handles the time when the leader is dead while the party is staying somewhere as player party with a large number of troops equivalent to the player party's partySizeLimit plus one limit.
        private void OnBeforeHeroKilled(Hero victim, Hero killer, KillCharacterActionDetail detail, bool showNotification = true)
        {
            // Only a player-clan hero who leads its own party qualifies. The limit read here still
            // passes through the patched getter, so an existing override is carried over. With
            // leaderSizeLimit 0, the postfix returns the stored value unchanged until a new
            // leader's limit is recorded. Example: a 150-member party with limit 160 is stored as
            // (160, 0) and keeps reporting 160.
            if(victim != null && victim.PartyBelongedTo != null
                && victim.Clan == Clan.PlayerClan && victim.PartyBelongedTo.LeaderHero == victim)
                PAO_PartySizeLimitPatch.SetLeaderDiedPartySizeLimit(victim.PartyBelongedTo, victim.PartyBelongedTo.Party.PartySizeLimit, 0);
        }
        // This handles the case when the leader dies and the party launches an attack while the party is traveling on its own.
        private void HeroKilled(Hero victim, Hero killer, KillCharacterActionDetail detail, bool showNotification = true)
        {
            // Runs once the victim is no longer in a party; the war party is found through its
            // owner, which still points at the dead hero.
            if(victim != null && victim.PartyBelongedTo == null
                && victim.Clan == Clan.PlayerClan && victim.IsDead
                && Clan.PlayerClan.WarPartyComponents.Any(x => x.PartyOwner != null && x.PartyOwner == victim && x.PartyOwner.IsDead))
            {
                // The predicate matches the Any() check above, so First() finds a match; if
                // several parties match, the first one is used.
                var ownerParty = Clan.PlayerClan.WarPartyComponents.Where(x => x.PartyOwner != null && x.PartyOwner == victim && x.PartyOwner.IsDead).First().MobileParty;

                // The short text goes to the map notification list, where
                // HeroDiedNotificationItemVM can reopen the same inquiry later.
                var pushText = new TextObject("{=pao.notification.death.overview}{PAO_NOTIFICATION_DEATH_LEADERHERO_NAME} has died.");
                pushText.SetTextVariable("PAO_NOTIFICATION_DEATH_LEADERHERO_NAME", victim.Name.ToString() ?? "");
                DeathNotificationSystem.NewMapNoticeAdded(victim, ownerParty, pushText);

                var popupText = new TextObject("{=pao.notification.death.message}{PAO_NOTIFICATION_DEATH_LEADERHERO_NAME}, who was leading the party, died.");
                popupText.SetTextVariable("PAO_NOTIFICATION_DEATH_LEADERHERO_NAME", victim.Name.ToString() ?? "");
                InformationManager.ShowInquiry(new InquiryData(
                    new TextObject("{=pao.notification.death.title}Hero died").ToString(),
                    popupText.ToString(),
                    true,
                    true,
                    new TextObject("{=pao.notification.death.button.talk.party}Talk to the party").ToString(),
                    new TextObject("{=pao.notification.death.button.change.leader}Change leader").ToString(),
                    () => { // Talk to the party
                        // The party is queued first and then tried at once; if the map is not the
                        // active state yet, the entry waits for a later hourly tick.
                        ConversationSystem.Instance.ConversationList.Add(ownerParty);
                        TryToTalkParty();
                    },
                    () => { // Change leader
                        // The ClanState is created with the party as its argument, but it is only
                        // pushed when OpenScreenSystem.RunScreen finds the map active.
                        var clanState = Game.Current.GameStateManager.CreateState<ClanState>(new object[] { ownerParty.Party });
                        OpenScreenUtil.AddState(clanState); // Normal Open: ownerParty.Party is going to be disbanded, so the change party screen cannot be opened.

                        TryOpenClanScreen(); // Briefly display the map for opening ClanScreen and open ClanScreen at timed
                    },
                    "",
                    0f,
                    null,
                    null,
                    null),
                false, false
                );
            }
        }

        // Structural reason: Multiple UI cannot be brought up at the same time
        // Therefore, the party talk event must be saved once and run through HourlyTick
        // And transfer to clan screen must also be saved once and run via HourlyTick
        // Fortunately HourlyTick is running continuously regardless of map time stops at the map
        // After all events are generated HourlyTick is no longer used
        public void TryToTalkParty()
            // Briefly display the map for opening
            // If you don't do it for 1 hour, it jumps directly to the conversation screen and gives the illusion that the game is terminated
            => HourlyTick();

        public void TryOpenClanScreen()
            // Briefly display the map for opening
            // If you don't do it for 1 hour, it jumps directly to the clan screen and gives the illusion that the game is terminated
            => HourlyTick();

        /// <summary>
        /// Runs the daily pruning immediately; the teleport postfix uses it so a newly arrived
        /// leader is checked without waiting for the next day.
        /// </summary>
        public void CheckTooManyTroops()
            => OnDailyTick();

        /// <summary>
        /// Each call starts at most one conversation and pushes at most one screen; each helper
        /// checks on its own that the map is active.
        /// </summary>
        private void HourlyTick()
        {
            PartyTalkSystem.RunConversation();
            OpenScreenUtil.RunScreen();
        }
        /// <summary>
        /// Drops overrides that are no longer needed and may raise the too-many-troops inquiry for
        /// parties that now have a new leader.
        /// </summary>
        private void OnDailyTick()
            => PAO_PartySizeLimitPatch.CheckRemoveParty();

        /// <summary>
        /// Harmony runs this postfix after the game's TeleportHeroAction.ApplyInternal. Only the
        /// immediate arrival of a player-clan hero as party leader triggers a check; the delayed
        /// case goes through OnHeroTeleportationRequested instead.
        /// </summary>
        [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.Actions.TeleportHeroAction), "ApplyInternal")]
        class PAO_TeleportHeroAction_ApplyInternalPatch
        {
            static void Postfix(Hero hero, Settlement targetSettlement, MobileParty targetParty, TeleportHeroAction.TeleportationDetail detail)
            {
                if (detail == TeleportHeroAction.TeleportationDetail.ImmediateTeleportToPartyAsPartyLeader && hero != null && hero.Clan == Clan.PlayerClan)
                    PAO_NotificationDeathBehavior.Instance.CheckTooManyTroops();
            }
        }

        /// <summary>
        /// Postfix on the PartySizeLimit getter, so every read of any party's limit passes through
        /// Postfix below.
        /// </summary>
        [HarmonyPatch(
            typeof(PartyBase),
            "PartySizeLimit",
            MethodType.Getter
        )]
        class PAO_PartySizeLimitPatch
        {
            /// <summary>
            /// Maps each overridden party to its stored limit and the new leader's own limit; a
            /// party with no entry keeps the game's value.
            /// </summary>
            [SaveableProperty(1)]
            static Dictionary<MobileParty, SizeLimitBox> LeaderDiedPartySizeLimitDictionary { get; set; }
            /// <summary>
            /// Set only inside DisablePartySizeLimitHarmonyPatchFunc, so that the game's unpatched
            /// limit can be read.
            /// </summary>
            static bool DisablePartySizeLimitHarmonyPatch { get; set; } = false; // not serialize
            /// <summary>
            /// Pending SetLeaderDiedPartySizeLimit calls made while the override dictionary is
            /// being enumerated.
            /// </summary>
            static List<(MobileParty, int, int)> DelayDictionaryUpdateList { get; set; } // not serialize

            /// <summary>
            /// The PartySizeLimit of the player_party is calculated crazily, but I had no choice but to do it because of the leader's death system.
            /// </summary>
            static void Postfix(PartyBase __instance, ref int __result)
            {
                // Once an entry exists there are three outcomes. If the stored limit has come down
                // to the new leader's limit, the entry is dropped and the game's value stands. If
                // a leader with a recorded limit exists and the party has shrunk below the stored
                // limit, the limit follows the member count down, never below the game's value.
                // Otherwise, including leaderSizeLimit 0 right after a death, the stored limit is
                // returned.
                if(!DisablePartySizeLimitHarmonyPatch && __instance.MobileParty.ActualClan == Clan.PlayerClan && GetLeaderDiedPartySizeLimit(__instance.MobileParty, out int partySizeLimit, out int leaderSizeLimit))
                {
                    int numberOfAllMembers = __instance.MobileParty.Party.NumberOfAllMembers;
                    if(partySizeLimit <= leaderSizeLimit)
                        RemovePartySizeLimit(__instance.MobileParty);
                    else if(__instance.LeaderHero != null && leaderSizeLimit > 0 && partySizeLimit > leaderSizeLimit && numberOfAllMembers < partySizeLimit)
                    {
                        // Example: stored (120, 80), 100 members, game value 80 gives set = 100
                        // and the entry becomes (100, 80). At 70 members set = 80, the entry
                        // becomes (80, 80), and the next read removes it.
                        int set = Math.Max(numberOfAllMembers, __result);
                        SetLeaderDiedPartySizeLimit(__instance.MobileParty, set, __result);
                        __result = set;                    
                    }
                    else
                        __result = partySizeLimit;
                }
            }

            /// <summary>
            /// Per-party pair of limits; SetLeaderDiedPartySizeLimit replaces it with a new
            /// instance rather than editing the stored one.
            /// </summary>
            class SizeLimitBox
            {
                [SaveableProperty(1)]
                public int PartySizeLimit { get; set; }
                [SaveableProperty(2)]
                public int LeaderSizeLimit { get; set; }
            }

            /// <summary>
            /// Also clears the disable flag and any queued updates, so nothing from an earlier
            /// campaign carries over.
            /// </summary>
            public static void Init()
            {
                LeaderDiedPartySizeLimitDictionary = new Dictionary<MobileParty, SizeLimitBox>();
                DisablePartySizeLimitHarmonyPatch = false;
                DelayDictionaryUpdateList = new List<(MobileParty, int, int)>();
            }
            /// <summary>
            /// Goes through a local because a property cannot be passed by ref; on load, the
            /// dictionary is replaced by the saved one.
            /// </summary>
            public static void SyncData(IDataStore dataStore)
            {
                var dictionary = LeaderDiedPartySizeLimitDictionary;
                dataStore.SyncData("LeaderDiedPartySizeLimitDictionary", ref dictionary);
                LeaderDiedPartySizeLimitDictionary = dictionary;
            }

            /// <summary>
            /// Drops the party from both the override dictionary and TooManyTroopsManager's
            /// grace-time dictionary.
            /// </summary>
            static void RemovePartySizeLimit(MobileParty mobileParty)
            {
                PAO_NotificationDeathBehavior.TooManyTroopsManager.Instance.ChangePartySizeLimitDictionary.Remove(mobileParty);
                LeaderDiedPartySizeLimitDictionary.Remove(mobileParty);
            }

            /// <summary>
            /// A party is removed when it is no longer active, or when its name matches its new leader and either its grace time is over or its troops fit the new limit.
            /// </summary>
            static List<MobileParty> GetRemovePartyList()
            {
                // A party whose name contains its current leader's name is treated as taken over
                // by a new leader; before that, only inactive parties are collected.
                List<MobileParty> removeList = new List<MobileParty>();
                foreach(var mobilePartyKey in LeaderDiedPartySizeLimitDictionary.Keys)
                {
                    if(!mobilePartyKey.IsActive)
                        removeList.Add(mobilePartyKey);
                    else if(mobilePartyKey.LeaderHero != null && mobilePartyKey.Name.ToString().Contains(mobilePartyKey.LeaderHero.Name.ToString()))
                    {
                        // A recorded grace time means the inquiry was already shown. The time
                        // entry is cleared either way, and the override is removed only once that
                        // time has passed; otherwise the next daily check asks again.
                        if(PAO_NotificationDeathBehavior.TooManyTroopsManager.Instance.ChangePartySizeLimitDictionary.TryGetValue(mobilePartyKey, out var outTime))
                        {
                            if(outTime.IsPast)
                            {
                                removeList.Add(mobilePartyKey);
                                PAO_NotificationDeathBehavior.TooManyTroopsManager.Instance.ChangePartySizeLimitDictionary.Remove(mobilePartyKey);
                            }
                            else
                                PAO_NotificationDeathBehavior.TooManyTroopsManager.Instance.ChangePartySizeLimitDictionary.Remove(mobilePartyKey);
                        }
                        else if(!PAO_NotificationDeathBehavior.TooManyTroopsManager.Instance.TooManyTroopsMessage(mobilePartyKey))
                        {
                            // Reached when TooManyTroopsMessage found the party within the
                            // leader's real limit, so the override is no longer needed.
                            removeList.Add(mobilePartyKey);
                            PAO_NotificationDeathBehavior.TooManyTroopsManager.Instance.ChangePartySizeLimitDictionary.Remove(mobilePartyKey);
                        }
                    }
                }
                // Applies the leader limits queued by TooManyTroopsMessage now that the loop over
                // the dictionary's keys has ended.
                DelayDictionaryUpdate();
                return removeList;
            }
            public static void CheckRemoveParty()
            {
                // Removal works from the returned list, outside the loop over the dictionary's
                // keys.
                foreach (var mobileParty in GetRemovePartyList())
                    LeaderDiedPartySizeLimitDictionary.Remove(mobileParty);
            }

            /// <summary>
            /// Creates or updates an entry. The stored limit is overwritten whenever it differs,
            /// while the leader limit only ever rises. Example: existing (120, 80) called with
            /// (100, 0) gives (100, 80); called with (100, 90) it gives (100, 90).
            /// </summary>
            public static void SetLeaderDiedPartySizeLimit(MobileParty mobileParty, int partySizeLimit, int leaderSizeLimit)
            {
                if(LeaderDiedPartySizeLimitDictionary.TryGetValue(mobileParty, out var setTuple))
                {
                    var set = new SizeLimitBox { PartySizeLimit = setTuple.PartySizeLimit, LeaderSizeLimit = setTuple.LeaderSizeLimit };
                    if(partySizeLimit != setTuple.PartySizeLimit)
                        set.PartySizeLimit = partySizeLimit;
                    if(leaderSizeLimit > setTuple.LeaderSizeLimit)
                        set.LeaderSizeLimit = leaderSizeLimit;
                    LeaderDiedPartySizeLimitDictionary[mobileParty] = set;
                }
                else
                    LeaderDiedPartySizeLimitDictionary[mobileParty] = new SizeLimitBox { PartySizeLimit = partySizeLimit, LeaderSizeLimit = leaderSizeLimit };
            }

            /// <summary>
            /// Returns false, with both outputs 0, for a party without an override; Postfix relies
            /// on that to leave the game's value alone.
            /// </summary>
            public static bool GetLeaderDiedPartySizeLimit(MobileParty mobileParty, out int partySizeLimit, out int leaderSizeLimit)
            {
                partySizeLimit = 0;
                leaderSizeLimit = 0;
                bool found = LeaderDiedPartySizeLimitDictionary.TryGetValue(mobileParty, out var setTuple);
                if(found)
                {
                    partySizeLimit = setTuple.PartySizeLimit;
                    leaderSizeLimit = setTuple.LeaderSizeLimit;
                }
                return found;
            }

            /// <summary>
            /// Queues the call instead of writing it, for use while the dictionary is being
            /// enumerated; nothing is applied until DelayDictionaryUpdate runs.
            /// </summary>
            public static void DelaySetLeaderDiedPartySizeLimit(MobileParty mobileParty, int partySizeLimit, int leaderSizeLimit)
                { DelayDictionaryUpdateList.Add(new(mobileParty, partySizeLimit, leaderSizeLimit)); }
            public static void DelayDictionaryUpdate()
            {
                foreach((var mobileParty, var partySizeLimit, var leaderSizeLimit) in DelayDictionaryUpdateList)
                    SetLeaderDiedPartySizeLimit(mobileParty, partySizeLimit, leaderSizeLimit);
                // Cleared after applying, so no queued update is applied twice.
                DelayDictionaryUpdateList.Clear();
            }

            public static void OnPartyDisbandStarted(MobileParty disbandParty)
            {
                // Members plus one keeps the limit above the current head count while the party
                // waits to disband. Example: 90 members are stored as (91, 0), which the postfix
                // returns as the limit.
                if(disbandParty != null && disbandParty.ActualClan == Clan.PlayerClan)
                    SetLeaderDiedPartySizeLimit(disbandParty, disbandParty.Party.NumberOfAllMembers + 1, 0);
            }
            public static void OnHeroTeleportationRequested(Hero hero, Settlement targetSettlement, MobileParty targetParty, TeleportHeroAction.TeleportationDetail detail)
            {
                // Only delayed teleports of a player-clan hero into a player-clan party as its
                // leader count. If an override already exists, its grace time is cleared so the
                // next daily check asks again. Otherwise a members-plus-one override is seeded
                // until the new leader arrives.
                if(detail == TeleportHeroAction.TeleportationDetail.DelayedTeleportToPartyAsPartyLeader && hero != null && targetParty != null && targetParty.Party != null && hero.Clan == Clan.PlayerClan && targetParty.ActualClan == Clan.PlayerClan)
                {
                    if(GetLeaderDiedPartySizeLimit(targetParty, out var partySizeLimit, out var leaderSizeLimit))
                        PAO_NotificationDeathBehavior.TooManyTroopsManager.Instance.ChangePartySizeLimitDictionary.Remove(targetParty);
                    else
                        SetLeaderDiedPartySizeLimit(targetParty, targetParty.Party.NumberOfAllMembers + 1, 0);
                }
            }

            public static void LoadOnlySetPartySizeLimit()
            {
                // Rebuilds the overrides that must exist at load: parties with a hero still
                // travelling to lead them, and war parties waiting for disband without a saved
                // entry.
                foreach(Hero hero in Clan.PlayerClan.Heroes)
                {
                    if(hero != null && !hero.IsDead)
                    {
                        TeleportationCampaignBehavior campaignBehavior = Campaign.Current.GetCampaignBehavior<TeleportationCampaignBehavior>();
                        // GetTargetOfTeleportingHero reports the hero's destination; only party
                        // destinations matter, and in that case the map point is used as a
                        // MobileParty.
                        if(campaignBehavior != null && campaignBehavior.GetTargetOfTeleportingHero(hero, out bool isGovernor, out bool toParty, out IMapPoint targetMapPoint))
                        {
                            if(toParty)
                            {
                                var mobilePartyWaitingForReturn = (MobileParty)targetMapPoint;
                                SetLeaderDiedPartySizeLimit(mobilePartyWaitingForReturn, mobilePartyWaitingForReturn.Party.NumberOfAllMembers + 1, 0);
                            }
                        }
                    }
                }

                foreach(var warPartyComponent in Clan.PlayerClan.WarPartyComponents)
                {
                    // Parties that already have a saved entry keep it untouched.
                    if(!GetLeaderDiedPartySizeLimit(warPartyComponent.MobileParty, out var partySizeLimit, out var leaderSizeLimit))
                    {
                        DisbandPartyCampaignBehavior campaignBehavior = Campaign.Current.GetCampaignBehavior<DisbandPartyCampaignBehavior>();
                        if(campaignBehavior != null && campaignBehavior.IsPartyWaitingForDisband(warPartyComponent.MobileParty))
                            SetLeaderDiedPartySizeLimit(warPartyComponent.MobileParty, warPartyComponent.Party.NumberOfAllMembers + 1, 0);
                    }
                }
            }
            /// <summary>
            /// Runs the action with Postfix bypassed and resets the flag after it returns, so the
            /// caller receives the game's own limit. Example: TooManyTroopsMessage reads the new
            /// leader's real limit this way while an override is active.
            /// </summary>
            public static T DisablePartySizeLimitHarmonyPatchFunc<T>(Func<T> action)
            {
                DisablePartySizeLimitHarmonyPatch = true;
                T result = action();
                DisablePartySizeLimitHarmonyPatch = false;
                return result;
            }
        }

        /// <summary>
        /// This is a non-essential feature built on Too Many Troops.
        /// </summary>
        private class ConversationSystem
        {
            /// <summary>
            /// Parties waiting for a conversation, handled oldest first by RunConversation.
            /// </summary>
            public List<MobileParty> ConversationList { get; private set; } = new();
            public static ConversationSystem Instance { get; private set; }
            public static ConversationSystem Init() // for new game
            {
                Instance = new ConversationSystem();
                return Instance;
            }

            void TalkParty(ConversationCharacterData playerCharacterData, ConversationCharacterData conversationPartnerData, MobileParty partnerParty)
            {
                // When the player is already in an encounter, a settlement location or a game
                // menu, the conversation opens directly; on the open map, a party encounter with
                // the partner is started instead.
                if(PlayerEncounter.Current != null || LocationComplex.Current != null || Campaign.Current.CurrentMenuContext != null)
                    CampaignMapConversation.OpenConversation(playerCharacterData, conversationPartnerData);
                else
                    EncounterManager.StartPartyEncounter(MobileParty.MainParty.Party, partnerParty.Party);
            }

            bool TalkPartyMemberTroop(MobileParty mobileParty)
            {
                bool canTalk = false;
                // Used for a leaderless party, where the character of the first roster element
                // speaks for the troops.
                if(mobileParty != null && mobileParty.LeaderHero == null && CharacterObject.PlayerCharacter != null && Campaign.Current.ConversationManager != null)
                {
                    canTalk = true;
                    ConversationCharacterData playerCharacterData = new ConversationCharacterData(CharacterObject.PlayerCharacter, PartyBase.MainParty);
                    MBList<TroopRosterElement> troopList = mobileParty.MemberRoster.GetTroopRoster();
                    ConversationCharacterData conversationPartnerData = new ConversationCharacterData(troopList[0].Character, mobileParty.Party, true, true);
                    TalkParty(playerCharacterData, conversationPartnerData, mobileParty);
                }
                return canTalk;
            }

            bool TalkPartyLeaderHero(MobileParty mobileParty)
            {
                bool canTalk = false;
                // Used when the party has a leader hero, who becomes the conversation partner.
                if(mobileParty != null && mobileParty.LeaderHero != null && CharacterObject.PlayerCharacter != null && Campaign.Current.ConversationManager != null)
                {
                    canTalk = true;
                    ConversationCharacterData playerCharacterData = new ConversationCharacterData(CharacterObject.PlayerCharacter, PartyBase.MainParty);
                    ConversationCharacterData conversationPartnerData = new ConversationCharacterData(mobileParty.LeaderHero.CharacterObject, mobileParty.Party, true, true);
                    TalkParty(playerCharacterData, conversationPartnerData, mobileParty);
                }
                return canTalk;
            }

            public void RunConversation()
            {
                GameState activeState = Game.Current.GameStateManager.ActiveState;
                // Waits while any non-map state is active or while either party is in a map event;
                // the exact GetType comparison means a subclass of MapState does not count.
                if(activeState != null && activeState.GetType() == typeof(MapState) && ConversationList.Count > 0 && MobileParty.MainParty.MapEvent == null && ConversationList[0].MapEvent == null)
                {
                    MobileParty mobileParty = ConversationList[0];
                    if(!TalkPartyMemberTroop(mobileParty))
                        TalkPartyLeaderHero(mobileParty);
                    // The entry is removed after one attempt, even if neither talk method could
                    // start a conversation.
                    ConversationList.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// This is a non-essential feature built on Too Many Troops.
        /// </summary>
        public class OpenScreenSystem
        {
            public static OpenScreenSystem Instance { get; private set; }
            public static OpenScreenSystem Init() // for new game
            {
                Instance = new OpenScreenSystem();
                return Instance;
            }
            /// <summary>
            /// Game states waiting to be pushed, oldest first.
            /// </summary>
            private List<GameState> GameStateList = new();
            public void AddState(GameState gameState)
                => GameStateList.Add(gameState);

            public void RunScreen()
            {
                GameState activeState = Game.Current.GameStateManager.ActiveState;
                // Pushes at most one state per call, and only from the map with no map event
                // running, so queued screens appear one at a time over successive ticks.
                if(activeState != null && activeState.GetType() == typeof(MapState) && MobileParty.MainParty.MapEvent == null && GameStateList.Count > 0)
                {
                    GameState gameState = GameStateList[0];
                    Game.Current.GameStateManager.PushState(gameState);
                    GameStateList.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Holds the per-party grace times for the too-many-troops inquiry; the whole object is
        /// written to the save.
        /// </summary>
        private class TooManyTroopsManager
        {
            /// <summary>
            /// Holds, per party, the time until which its size limit is kept; the entry is cleared at the end of the day.
            /// </summary>
            [SaveableProperty(1)]
            public Dictionary<MobileParty, CampaignTime> ChangePartySizeLimitDictionary { get; private set; } = new Dictionary<MobileParty, CampaignTime>();
            public static TooManyTroopsManager Instance { get; private set; }
            public static TooManyTroopsManager Init() // for new game
            {
                Instance = new TooManyTroopsManager();
                return Instance;
            }
            public void SyncData(IDataStore dataStore) // init and load
            {
                // Syncs the entire singleton under one key, so on load Instance becomes the saved
                // object and the one created by Init is replaced.
                var instance = Instance; dataStore.SyncData("ChangePartySizeLimitDictionary2", ref instance); Instance = instance;
            }

            /// <summary>
            /// Returns true and shows the inquiry when the party has more members than the leader's
            /// own limit; in either case, a party with an override gets that limit queued as its
            /// leader limit.
            /// </summary>
            public bool TooManyTroopsMessage(MobileParty mobileParty)
            {
                bool tooMany = false;
                // Read with the patch off, so the value is the new leader's own limit and not the
                // stored override.
                int partySizeLimit = PAO_PartySizeLimitPatch.DisablePartySizeLimitHarmonyPatchFunc(() => mobileParty.Party.PartySizeLimit);
                // The stored limit is passed back unchanged and only the leader limit is new; it
                // is queued because GetRemovePartyList calls this method while enumerating the
                // override dictionary.
                if(PAO_PartySizeLimitPatch.GetLeaderDiedPartySizeLimit(mobileParty, out var leaderRemovePartySize, out var leaderSizeLimit))
                    PAO_PartySizeLimitPatch.DelaySetLeaderDiedPartySizeLimit(mobileParty, leaderRemovePartySize, partySizeLimit);
                if(mobileParty.Party.NumberOfAllMembers > partySizeLimit)
                {
                    tooMany = true;
                    // Example: 130 members against a limit of 100 report 30 troops over and a new
                    // limit of 100.
                    int overTroop = mobileParty.Party.NumberOfAllMembers - partySizeLimit;
                    TextObject messageText = new TextObject("{=pao.notification.death.toomany.message}[{PAO_NOTIFICATION_DEATH_TOOMANY_MESSAGE_LEADERHERO_NAME}]\nI have arrived in a new party. With my skills, I will have to dismiss {PAO_NOTIFICATION_DEATH_TOOMANY_MESSAGE_OVER} troops. The number of troops I can lead is {PAO_NOTIFICATION_DEATH_TOOMANY_MESSAGE_NEWPARTYSIZELIMIT}. What shall I do?\n\nNote: If the leader is not changed, the party size limit will be {PAO_NOTIFICATION_DEATH_TOOMANY_MESSAGE_NEWPARTYSIZELIMIT} the next day.");
                    // GetRemovePartyList calls this method only for a party with a leader hero,
                    // which this line depends on.
                    messageText.SetTextVariable("PAO_NOTIFICATION_DEATH_TOOMANY_MESSAGE_LEADERHERO_NAME", mobileParty.LeaderHero.Name.ToString() ?? "");
                    messageText.SetTextVariable("PAO_NOTIFICATION_DEATH_TOOMANY_MESSAGE_OVER", $"{overTroop}");
                    messageText.SetTextVariable("PAO_NOTIFICATION_DEATH_TOOMANY_MESSAGE_NEWPARTYSIZELIMIT", $"{partySizeLimit}");
                    InformationManager.ShowInquiry(new InquiryData(
                        new TextObject("{=pao.notification.death.toomany.title}Too many troops").ToString(),
                        messageText.ToString(),
                        true,
                        true,
                        new TextObject("{=pao.notification.death.button.talk.party}Talk to the party").ToString(),
                        new TextObject("{=pao.notification.death.button.change.leader}Change leader").ToString(),
                        () => { // Talk to the party
                            ConversationSystem.Instance.ConversationList.Add(mobileParty);
                            PAO_NotificationDeathBehavior.Instance.TryToTalkParty();
                        },
                        () => { // Change leader
                            var clanState = Game.Current.GameStateManager.CreateState<ClanState>(new object[] { mobileParty.Party });
                            OpenScreenSystem.Instance.AddState(clanState); // Normal Open: mobileParty.Party is going to be steadily decreasing

                            PAO_NotificationDeathBehavior.Instance.TryOpenClanScreen(); // Briefly display the map for opening ClanScreen and open ClanScreen at timed
                        },
                        "",
                        0f,
                        null,
                        null,
                        null),
                    true, false);
                    // The grace time ends at the next midnight. Example: at hour 15 it is 9 hours
                    // from now; once IsPast holds at a daily check, GetRemovePartyList drops the
                    // override and the game's limit applies.
                    ChangePartySizeLimitDictionary[mobileParty] = CampaignTime.HoursFromNow(24 - CampaignTime.Now.GetHourOfDay);
                }

                return tooMany;
            }


        }

        /// <summary>
        /// Creates the custom death notification and registers how the map notification view model
        /// displays it.
        /// </summary>
        public class DeathNotificationSystem
        {
            public static DeathNotificationSystem Instance { get; private set; }
            public static DeathNotificationSystem Init() // for new game
            {
                Instance = new DeathNotificationSystem();
                return Instance;
            }

            /// <summary>
            /// Adds a HeroDiedMapNotification to the campaign's map notice list.
            /// </summary>
            public static void NewMapNoticeAdded(Hero diedHero, MobileParty mobileParty, TextObject description)
                => Campaign.Current.CampaignInformationManager.NewMapNoticeAdded(new HeroDiedMapNotification(diedHero, mobileParty, description));

            [HarmonyPatch(typeof(MapNotificationVM), "PopulateTypeDictionary")]
            class PAO_PopulateTypeDictionaryPatch
            {
                static void Postfix(MapNotificationVM __instance)
                {
                    // Runs after the game fills its own type table and maps the custom data type
                    // to its item view model.
                    __instance.RegisterMapNotificationType(typeof(PAO_NotificationDeathBehavior.DeathNotificationSystem.HeroDiedMapNotification), typeof(PAO_NotificationDeathBehavior.DeathNotificationSystem.HeroDiedNotificationItemVM));
                }
            }
            
            /// <summary>
            /// Notification data saved with the campaign: the dead hero and the party that hero
            /// led.
            /// </summary>
            public class HeroDiedMapNotification : InformationData
            {
                [SaveableProperty(1)]
                public Hero DiedHero { get; private set; }
                [SaveableProperty(2)]
                public MobileParty Party { get; private set; }

                public HeroDiedMapNotification(Hero diedHero, MobileParty mobileParty, TextObject description) : base(description)
                {
                    DiedHero = diedHero;
                    Party = mobileParty;
                }

                public override TextObject TitleText
                    => new TextObject("Hero died");

                public override string SoundEventPath
                    => "event:/ui/notification/death";
            }
            public class HeroDiedNotificationItemVM : MapNotificationItemBaseVM
            {
                private HeroDiedMapNotification NotificationItem { get; set; }
                public HeroDiedNotificationItemVM(HeroDiedMapNotification data) : base(data)
                {
                    NotificationIdentifier = "death";

                    // Inspecting reopens the death inquiry only while the party still waits for
                    // disband; otherwise clicking does nothing.
                    _onInspect = () =>
                    {
                        DisbandPartyCampaignBehavior campaignBehavior = Campaign.Current.GetCampaignBehavior<DisbandPartyCampaignBehavior>();
                        if(campaignBehavior.IsPartyWaitingForDisband(data.Party))
                        {
                            TextObject messageText = new TextObject("{=pao.notification.death.message}{PAO_NOTIFICATION_DEATH_LEADERHERO_NAME}, who was leading the party, died.");
                            messageText.SetTextVariable("PAO_NOTIFICATION_DEATH_LEADERHERO_NAME", data.DiedHero.Name.ToString() ?? "");
                            InformationManager.ShowInquiry(new InquiryData(
                                new TextObject("{=pao.notification.death.title}Hero died").ToString(),
                                messageText.ToString(),
                                true,
                                true,
                                new TextObject("{=pao.notification.death.button.talk.party}Talk to the party").ToString(),
                                new TextObject("{=pao.notification.death.button.change.leader}Change leader").ToString(),
                                () => { // Talk to the party
                                    ConversationSystem.Instance.ConversationList.Add(data.Party);
                                    PAO_NotificationDeathBehavior.Instance.TryToTalkParty();
                                },
                                () => { // Change leader
                                    // Pushed immediately here, whereas HeroKilled queues the
                                    // ClanState through OpenScreenSystem.
                                    var clanState = Game.Current.GameStateManager.CreateState<ClanState>(new object[] { data.Party.Party });
                                    Game.Current.GameStateManager.PushState(clanState);
                                },
                                "",
                                0f,
                                null,
                                null,
                                null),
                            true, false);
                        }
                    };
                    NotificationItem = data;
                    // Each item listens to the daily tick itself; OnFinalize removes the listener
                    // again.
                    CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, OnDailyTick);
                }

                private void OnDailyTick()
                {
                    // The notification removes itself once the party is no longer waiting for
                    // disband.
                    if(!Campaign.Current.GetCampaignBehavior<DisbandPartyCampaignBehavior>().IsPartyWaitingForDisband(NotificationItem.Party))
                        ExecuteRemove();
                }

                public override void OnFinalize()
                {
                    base.OnFinalize();
                    // Without clearing, the campaign event would keep a reference to the finalized
                    // item and keep calling its OnDailyTick.
                    CampaignEvents.DailyTickEvent.ClearListeners(this);
                }
            }
        }
    }
}
