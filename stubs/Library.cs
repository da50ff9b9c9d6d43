// Stand-in for the game (Mount & Blade II: Bannerlord): TaleWorlds.Library, TaleWorlds.Localization,
// TaleWorlds.ObjectSystem, TaleWorlds.DotNet, TaleWorlds.Engine, TaleWorlds.ScreenSystem. Not the game itself:
// only the members the mod calls, each doing a small real version of its work.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TaleWorlds.Localization;

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x;
        public float y;

        public Vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float DistanceSquared(Vec2 v) => (x - v.x) * (x - v.x) + (y - v.y) * (y - v.y);

        public float Distance(Vec2 v) => (float)Math.Sqrt(DistanceSquared(v));

        public override string ToString() => $"({x}, {y})";
    }

    /// <summary>
    /// Derives from List&lt;T&gt;, so Add, Remove and the indexer setter stay open to callers,
    /// unlike the game's read-only list, which only lets them read.
    /// </summary>
    public class MBReadOnlyList<T> : List<T>
    {
        public MBReadOnlyList() { }

        public MBReadOnlyList(IEnumerable<T> items) : base(items) { }
    }

    public class MBList<T> : MBReadOnlyList<T>
    {
        public MBList() { }

        public MBList(IEnumerable<T> items) : base(items) { }
    }

    /// <summary>
    /// A plain list that raises no change notifications, unlike the game's binding list, which
    /// tells the bound UI about each added or removed item.
    /// </summary>
    public class MBBindingList<T> : List<T>
    {
    }

    public static class MBListExtensions
    {
        public static MBList<T> ToMBList<T>(this IEnumerable<T> source) => new MBList<T>(source);
    }

    public static class MathF
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);

        public static float Sqrt(float value) => (float)Math.Sqrt(value);

        public static float Pow(float value, float power) => (float)Math.Pow(value, power);
    }

    public struct Color
    {
        public uint Value;

        public static Color FromUint(uint value) => new Color { Value = value };
    }

    public static class Colors
    {
        public static Color Green => Color.FromUint(0xFF00FF00);

        public static Color Red => Color.FromUint(0xFFFF0000);
    }

    public class InformationMessage
    {
        public string Information { get; }

        public Color Color { get; }

        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }
    }

    public class InquiryData
    {
        public string TitleText;
        public string Text;
        public string AffirmativeText;
        public string NegativeText;
        public Action AffirmativeAction;
        public Action NegativeAction;

        /// <summary>
        /// Keeps only the title, the texts and the two actions. The shown flags, sound, expiry
        /// time, timeout action and enabling checks, which the game stores, are ignored here.
        /// </summary>
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction, string soundEventPath = "", float expireTime = 0f, Action timeoutAction = null, Func<ValueTuple<bool, string>> isAffirmativeOptionEnabled = null, Func<ValueTuple<bool, string>> isNegativeOptionEnabled = null)
        {
            TitleText = titleText;
            Text = text;
            AffirmativeText = affirmativeText;
            NegativeText = negativeText;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }
    }

    /// <summary>What the game shows the player: recorded, and printed to the console.</summary>
    public static class InformationManager
    {
        public static List<InformationMessage> Messages { get; } = new List<InformationMessage>();

        public static List<InquiryData> Inquiries { get; } = new List<InquiryData>();

        public static void DisplayMessage(InformationMessage message)
        {
            Messages.Add(message);
            Console.WriteLine("[message] " + message.Information);
        }

        /// <summary>
        /// pauseGameActiveState and prioritize are ignored, and no popup appears, so neither stored
        /// action runs unless a caller invokes it.
        /// </summary>
        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false, bool prioritize = false)
        {
            Inquiries.Add(data);
            Console.WriteLine("[inquiry] " + data.TitleText + ": " + data.Text);
        }

        public static void Clear()
        {
            Messages.Clear();
            Inquiries.Clear();
        }
    }

    public class ViewModel
    {
        /// <summary>Runs the view model's method named by the command, as the UI's bindings do.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteCommand(string commandName, object[] parameters)
        {
            MethodInfo method = GetType().GetMethod(commandName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null && method.GetParameters().Length == (parameters?.Length ?? 0))
            {
                method.Invoke(this, parameters);
            }
        }

        public virtual void OnFinalize()
        {
        }
    }

    public static class CommandLineFunctionality
    {
        [AttributeUsage(AttributeTargets.Method)]
        public class CommandLineArgumentFunction : Attribute
        {
            public string Name;
            public string GroupName;

            public CommandLineArgumentFunction(string name, string groupName)
            {
                Name = name;
                GroupName = groupName;
            }
        }

        /// <summary>The console: finds the method marked "group.name" in the loaded assemblies and calls it.</summary>
        public static string CallFunction(string concatName, List<string> argList, out bool found)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var attribute = method.GetCustomAttribute<CommandLineArgumentFunction>();
                        if (attribute != null && attribute.GroupName + "." + attribute.Name == concatName)
                        {
                            found = true;
                            return (string)method.Invoke(null, new object[] { argList });
                        }
                    }
                }
            }
            found = false;
            return "Unknown command: " + concatName;
        }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        public static TextObject Empty => new TextObject("");

        private readonly string _value;
        private readonly Dictionary<string, object> _attributes;

        public TextObject(string value, Dictionary<string, object> attributes = null)
        {
            _value = value ?? "";
            _attributes = attributes ?? new Dictionary<string, object>();
        }

        public void SetTextVariable(string tag, TextObject variable) => _attributes[tag] = variable;

        public void SetTextVariable(string tag, string variable) => _attributes[tag] = variable;

        public override string ToString()
        {
            // Strips a leading {=id} key and uses the text after it as it stands, with no
            // translation looked up by that key as the game's localization does.
            string text = Regex.Replace(_value, @"^\{=[^}]*\}", "");
            return Regex.Replace(text, @"\{([A-Z0-9_]+)\}", m =>
                _attributes.TryGetValue(m.Groups[1].Value, out object v) || MBTextManager.Variables.TryGetValue(m.Groups[1].Value, out v) ? v?.ToString() : m.Value);
        }
    }

    public static class MBTextManager
    {
        public static Dictionary<string, object> Variables { get; } = new Dictionary<string, object>();

        public static void SetTextVariable(string variableName, TextObject text) => Variables[variableName] = text;

        public static void SetTextVariable(string variableName, string text) => Variables[variableName] = text;
    }
}

namespace TaleWorlds.ObjectSystem
{
    public class MBObjectBase
    {
        public string StringId { get; set; }
    }
}

namespace TaleWorlds.DotNet
{
    public static class Managed
    {
        public static string GetStackTraceStr(int skipCount) => new StackTrace(skipCount + 1, true).ToString();
    }
}

namespace TaleWorlds.Engine
{
    public static class EngineController
    {
        /// <summary>
        /// Reports the version of the assembly holding this stub, not the game's own version.
        /// </summary>
        public static string GetVersionStr() => "v" + typeof(EngineController).Assembly.GetName().Version;
    }
}

namespace TaleWorlds.Engine.GauntletUI
{
    public static class UIConfig
    {
        private static bool _doNotUseGeneratedPrefabs;

        public static bool DoNotUseGeneratedPrefabs
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _doNotUseGeneratedPrefabs;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _doNotUseGeneratedPrefabs = value;
        }
    }
}

namespace TaleWorlds.ScreenSystem
{
    public class ScreenBase
    {
    }

    public static class ScreenManager
    {
        private static readonly List<ScreenBase> Screens = new List<ScreenBase>();

        public static ScreenBase TopScreen => Screens.LastOrDefault();

        public static void PushScreen(ScreenBase screen) => Screens.Add(screen);

        public static void Clear() => Screens.Clear();
    }
}
