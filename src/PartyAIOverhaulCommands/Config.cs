/*
 * Holds the mod's tunable values and loads them lazily on the first read of Value. Each
 * "Name=value" line of the text file is parsed into the public property of that name by
 * reflection. Value can also be assigned, which replaces the loaded instance without touching the
 * file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace PartyAIOverhaulCommands
{
    // The mod's settings: read once from PartyAIOverhaulCommands.config.txt beside the mod's DLL
    // (lines "Name=value", '#' comments); the defaults below hold when the file is absent.
    public class Config
    {
        private const string FileName = "PartyAIOverhaulCommands.config.txt";

        private static Config _value;

        public static Config Value
        {
            // The first read loads and caches. Assigning Value replaces the cached instance, and
            // assigning null makes the next read load the file again.
            get => _value ??= Load();
            set => _value = value;
        }

        public float RelationRaidingPositiveMultMin { get; set; } = 0.33f;
        public float RelationRaidingNegativeMultMax { get; set; } = 2f;
        public float RelationSiegingPositiveMultMin { get; set; } = 0.5f;
        public float RelationSiegingNegativeMultMax { get; set; } = 1.5f;
        public float SameCultureRaidingMult { get; set; } = 0.66f;
        public float SameCultureSiegingMult { get; set; } = 1.5f;
        public string OrderEscortEngageHoldKey { get; set; } = "LeftAlt";
        public bool EnableDebugCancelAllOrders { get; set; } = false;
        public float MinimumDaysFoodToLastWhileBuyingFood { get; set; } = 5f;
        public int ClanPartyGoldLimitToTakeFromTreasury { get; set; } = 6000;
        public bool EnableBorderOnlySieges { get; set; } = true;
        public string StringMark { get; set; } = "";
        public int ArmyMemberMemoIntervalDays { get; set; } = 1;
        public bool OverrideMilitaryMusterRules { get; set; } = false;
        public bool ArmyAutoRejoin { get; set; } = false;
        public bool NoGarrisonParty { get; set; } = false;
        public bool PartyUnlimitedWageFix { get; set; } = false;
        public bool CaptureHeroPlus { get; set; } = false;
        public bool ExpandingPartyPriority { get; set; } = false;
        public bool ReviveParty { get; set; } = false;
        public bool DebugNoLeaderHeroParty { get; set; } = false;

        public Config()
        {
        }

        private static Config Load()
        {
            Config config = new Config();
            // The folder is that of the assembly holding Config, not the process's working
            // directory.
            string path = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), FileName);
            if (!File.Exists(path))
            {
                return config;
            }

            foreach (string rawLine in File.ReadAllLines(path))
            {
                // Trimming first means indented comment lines and whitespace-only lines are
                // skipped too.
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator < 0)
                {
                    continue;
                }
                // The split is at the first '=', so a value may itself contain '=':
                // "StringMark=a=b" sets StringMark to "a=b".
                string name = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                // The lookup is case-sensitive and covers only public instance properties, so a
                // misspelt or unknown name gives null and the line is ignored. The ?. then skips
                // the whole call, including the read of prop.PropertyType.
                PropertyInfo prop = typeof(Config).GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                // Values are parsed with the invariant culture, so "0.5" reads as a float whatever
                // the system locale. A value that does not convert throws out of Load, leaving
                // _value unset so the next read tries again.
                prop?.SetValue(config, Convert.ChangeType(value, prop.PropertyType, CultureInfo.InvariantCulture));
            }
            return config;
        }
    }
}
