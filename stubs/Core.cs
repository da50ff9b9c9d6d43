// Stand-in for the game (Mount & Blade II: Bannerlord): TaleWorlds.Core and the module loader of
// TaleWorlds.MountAndBlade. Not the game itself: only the members the mod calls, each doing a small real
// version of its work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public interface IGameStarter
    {
    }

    public enum BattleSideEnum
    {
        None = -1,
        Defender,
        Attacker
    }

    public class GameState
    {
    }

    public class GameStateManager
    {
        private readonly List<GameState> _states = new List<GameState>();

        public IEnumerable<GameState> GameStates => _states;

        public GameState ActiveState => _states.LastOrDefault();

        public T CreateState<T>(params object[] parameters) where T : GameState => (T)Activator.CreateInstance(typeof(T), parameters);

        /// <summary>
        /// Only records the state and prints a line. The game's manager also initializes and
        /// activates the pushed state, which this stub never does.
        /// </summary>
        public void PushState(GameState gameState)
        {
            _states.Add(gameState);
            Console.WriteLine("[screen] " + gameState.GetType().Name + " opened");
        }

        public void PopState() => _states.RemoveAt(_states.Count - 1);
    }

    public class Game
    {
        public static Game Current { get; set; }

        public object GameType { get; }

        public GameStateManager GameStateManager { get; } = new GameStateManager();

        public Game(object gameType)
        {
            GameType = gameType;
        }
    }

    public class HorseComponent
    {
        public bool IsLiveStock { get; set; }

        public int MeatCount { get; set; }
    }

    public class ItemObject : MBObjectBase
    {
        public TextObject Name { get; }

        public float Weight { get; }

        public int Value { get; }

        public bool IsFood { get; }

        public HorseComponent HorseComponent { get; set; }

        public bool HasHorseComponent => HorseComponent != null;

        public ItemObject(string stringId, string name, float weight, int value, bool isFood)
        {
            StringId = stringId;
            Name = new TextObject(name);
            Weight = weight;
            Value = value;
            IsFood = isFood;
        }
    }

    public static class DefaultItems
    {
        public static ItemObject Grain { get; } = new ItemObject("grain", "Grain", 10f, 10, true);
    }

    public struct EquipmentElement
    {
        public ItemObject Item { get; }

        public EquipmentElement(ItemObject item)
        {
            Item = item;
        }
    }

    public struct ItemRosterElement
    {
        public EquipmentElement EquipmentElement { get; }

        public int Amount { get; set; }

        public ItemRosterElement(ItemObject item, int amount)
        {
            EquipmentElement = new EquipmentElement(item);
            Amount = amount;
        }
    }

    public static class MBRandom
    {
        /// <summary>
        /// Seeded with 1, so every run draws the same sequence of numbers, unlike the game, whose
        /// random source is not fixed to one seed.
        /// </summary>
        public static Random Random { get; set; } = new Random(1);

        public static float RandomFloat => (float)Random.NextDouble();

        public static int RandomInt(int maxValue) => Random.Next(maxValue);

        public static int RoundRandomized(float f)
        {
            int floor = (int)Math.Floor(f);
            return floor + (Random.NextDouble() < f - floor ? 1 : 0);
        }
    }

    public static class GameTexts
    {
        /// <summary>
        /// Builds the text from the id, with the variation appended, instead of looking it up in
        /// the game's loaded string tables. The result therefore reads as the id, not as the game's
        /// wording.
        /// </summary>
        public static TextObject FindText(string id, string variation = null) => new TextObject(variation == null ? id : id + "." + variation);
    }
}

namespace TaleWorlds.Core.ViewModelCollection
{
    public class HintViewModel
    {
        public TextObject HintText { get; set; }
    }
}

namespace TaleWorlds.MountAndBlade
{
    using TaleWorlds.Core;

    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
        }

        public virtual void OnGameEnd(Game game)
        {
        }
    }

    /// <summary>The game's module loader: reads SubModule.xml, loads the DLL beside it and calls its SubModule.</summary>
    public class Module
    {
        public List<MBSubModuleBase> SubModules { get; } = new List<MBSubModuleBase>();

        public static Module Load(string subModuleXmlPath)
        {
            var module = new Module();
            var xml = new XmlDocument();
            xml.Load(subModuleXmlPath);
            string folder = Path.GetDirectoryName(Path.GetFullPath(subModuleXmlPath));
            foreach (XmlNode node in xml.SelectNodes("/Module/SubModules/SubModule"))
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, node["DLLName"].GetAttribute("value")));
                var subModule = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(node["SubModuleClassType"].GetAttribute("value"), true));
                module.SubModules.Add(subModule);
                subModule.OnSubModuleLoad();
            }
            return module;
        }

        /// <summary>Starts a campaign: the modules add their behaviours, then the campaign runs them.</summary>
        public void StartCampaign(Campaign campaign)
        {
            var starter = new CampaignGameStarter(campaign);
            foreach (MBSubModuleBase subModule in SubModules)
            {
                subModule.OnGameStart(campaign.Game, starter);
            }
            campaign.Start(starter);
        }

        public void EndGame(Campaign campaign)
        {
            foreach (MBSubModuleBase subModule in SubModules)
            {
                subModule.OnGameEnd(campaign.Game);
            }
        }
    }
}
