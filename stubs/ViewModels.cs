// Stand-in for the game (Mount & Blade II: Bannerlord): the view models of TaleWorlds.CampaignSystem
// (army management, game menu overlay, map bar, map notifications) and the map screen of SandBox. Not the game
// itself: only the members the mod reaches, each doing a small real version of its work.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SandBox.GauntletUI.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.ViewModelCollection.ArmyManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map;
using TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapNotificationTypes;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ArmyManagement
{
    public class ArmyManagementItemVM : ViewModel
    {
        public MobileParty Party { get; }

        public ArmyManagementItemVM(MobileParty party)
        {
            Party = party;
        }
    }

    /// <summary>The army screen: parties put in the cart join the player's army when done; those marked for removal leave it.</summary>
    public class ArmyManagementVM : ViewModel
    {
        private readonly MBBindingList<ArmyManagementItemVM> _partiesToRemove = new MBBindingList<ArmyManagementItemVM>();
        private readonly Action _onClose;

        public MBBindingList<ArmyManagementItemVM> PartiesInCart { get; } = new MBBindingList<ArmyManagementItemVM>();

        public ArmyManagementVM(Action onClose)
        {
            _onClose = onClose;
        }

        public void AddToCart(MobileParty party) => PartiesInCart.Add(new ArmyManagementItemVM(party));

        public void MarkForRemoval(MobileParty party) => _partiesToRemove.Add(new ArmyManagementItemVM(party));

        public void ExecuteCancel() => _onClose();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteDone()
        {
            MobileParty main = MobileParty.MainParty;
            // No influence is spent and no cohesion is set when an army is formed or parties are
            // called into it here, unlike the game, where calling parties costs influence.
            if (main.Army == null && PartiesInCart.Any(i => i.Party != main))
            {
                Clan.PlayerClan.Kingdom.CreateArmy(Hero.MainHero, Hero.MainHero.HomeSettlement, Army.ArmyTypes.Patrolling);
            }
            foreach (ArmyManagementItemVM item in PartiesInCart.Where(i => i.Party != main))
            {
                item.Party.Army = main.Army;
                item.Party.Ai.SetMoveEscortParty(main);
            }
            foreach (ArmyManagementItemVM item in _partiesToRemove)
            {
                item.Party.Army = null;
            }
            _onClose();
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu.Overlay
{
    public class GameMenuPartyItemVM : ViewModel
    {
        public PartyBase Party { get; }

        public GameMenuPartyItemVM(PartyBase party)
        {
            Party = party;
        }
    }

    /// <summary>The game menu's party list: its context menu acts on the party chosen.</summary>
    public class GameMenuOverlay : ViewModel
    {
        private enum MenuOverlayContextList
        {
            Encyclopedia,
            Conversation,
            ArmyDismiss
        }

        private GameMenuPartyItemVM _contextMenuItem;

        public void SelectParty(PartyBase party) => _contextMenuItem = new GameMenuPartyItemVM(party);

        public void DismissSelectedFromArmy() => ExecuteTroopAction(MenuOverlayContextList.ArmyDismiss);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteTroopAction(object o)
        {
            // Only the army-dismiss choice acts in this stub, so the encyclopedia and conversation
            // choices do nothing. In the game those open the party's encyclopedia page or start a
            // conversation.
            if ((MenuOverlayContextList)o == MenuOverlayContextList.ArmyDismiss)
            {
                _contextMenuItem.Party.MobileParty.Army = null;
            }
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapBar
{
    public class MapBarVM : ViewModel
    {
        public bool CanGatherArmy { get; set; }

        public HintViewModel GatherArmyHint { get; } = new HintViewModel();

        /// <summary>A player may gather an army only as a kingdom's vassal, with no army yet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCanGatherArmyAndReason()
        {
            bool vassal = Clan.PlayerClan.Kingdom != null && !Clan.PlayerClan.IsUnderMercenaryService;
            CanGatherArmy = vassal && MobileParty.MainParty.Army == null;
            GatherArmyHint.HintText = CanGatherArmy ? TextObject.Empty : new TextObject(vassal ? "You are already in an army." : "You need to be a vassal of a kingdom.");
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Map.MapNotificationTypes
{
    public class MapNotificationItemBaseVM : ViewModel
    {
        protected Action _onInspect;

        internal Action<MapNotificationItemBaseVM> OnRemove;

        public InformationData Data { get; }

        public string NotificationIdentifier { get; set; }

        public MapNotificationItemBaseVM(InformationData data)
        {
            Data = data;
        }

        public void ExecuteAction() => _onInspect?.Invoke();

        public void ExecuteRemove() => OnRemove?.Invoke(this);
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Map
{
    /// <summary>The map's notices: each new map notice gets the item view model registered for its type.</summary>
    public class MapNotificationVM : ViewModel
    {
        private readonly Dictionary<Type, Type> _itemConstructors = new Dictionary<Type, Type>();

        public MBBindingList<MapNotificationItemBaseVM> NotificationItems { get; } = new MBBindingList<MapNotificationItemBaseVM>();

        public MapNotificationVM()
        {
            PopulateTypeDictionary();
            Campaign.Current.CampaignInformationManager.OnNewMapNotice += data =>
            {
                Type itemType = _itemConstructors.TryGetValue(data.GetType(), out Type t) ? t : typeof(MapNotificationItemBaseVM);
                var item = (MapNotificationItemBaseVM)Activator.CreateInstance(itemType, data);
                item.OnRemove = RemoveNotificationItem;
                NotificationItems.Add(item);
            };
        }

        /// <summary>
        /// This body is empty, so a notice type has no item type until RegisterMapNotificationType
        /// adds one, and every other notice gets the base item. The game fills this table with item
        /// types for its own notice types here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateTypeDictionary()
        {
        }

        public void RegisterMapNotificationType(Type data, Type item) => _itemConstructors[data] = item;

        private void RemoveNotificationItem(MapNotificationItemBaseVM item)
        {
            NotificationItems.Remove(item);
            item.OnFinalize();
        }
    }
}

namespace SandBox.View.Map
{
    public class MapView
    {
    }

    /// <summary>The campaign map screen with its views: overlay, map bar and notifications.</summary>
    public class MapScreen : ScreenBase
    {
        private readonly List<MapView> _mapViews = new List<MapView>();

        public static MapScreen Instance { get; private set; }

        public bool IsInArmyManagement { get; private set; }

        public MapView MapNotificationView { get; }

        public MapScreen(bool withOverlayView)
        {
            Instance = this;
            MapNotificationView = new GauntletMapNotificationView();
            _mapViews.Add(MapNotificationView);
            _mapViews.Add(withOverlayView ? (MapView)new GauntletMapOverlayView() : new GauntletMapBarView());
        }

        public T GetMapView<T>() where T : MapView => _mapViews.OfType<T>().FirstOrDefault();

        /// <summary>Opens the army screen from the view the map has (overlay or map bar).</summary>
        public ArmyManagementVM OpenArmyManagement()
        {
            var vm = new ArmyManagementVM(() => IsInArmyManagement = false);
            GetMapView<GauntletMapOverlayView>()?.Open(vm);
            GetMapView<GauntletMapBarView>()?.Open(vm);
            IsInArmyManagement = true;
            return vm;
        }
    }
}

namespace SandBox.GauntletUI.Map
{
    using SandBox.View.Map;

    public class GauntletMapNotificationView : MapView
    {
        private readonly MapNotificationVM _dataSource = new MapNotificationVM();
    }

    public class GauntletMapOverlayView : MapView
    {
        private ArmyManagementVM _armyManagementDatasource;

        internal void Open(ArmyManagementVM vm) => _armyManagementDatasource = vm;
    }

    public class GauntletMapBarGlobalLayer
    {
        private ArmyManagementVM _armyManagementVM;

        internal void Open(ArmyManagementVM vm) => _armyManagementVM = vm;
    }

    public class GauntletMapBarView : MapView
    {
        private readonly GauntletMapBarGlobalLayer _gauntletMapBarGlobalLayer = new GauntletMapBarGlobalLayer();

        internal void Open(ArmyManagementVM vm) => _gauntletMapBarGlobalLayer.Open(vm);
    }
}
