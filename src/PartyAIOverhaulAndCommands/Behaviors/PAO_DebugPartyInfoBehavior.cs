/*
 * Builds and reads a shareable text code that describes a clan party's situation, the global
 * config and the party's orders, and exposes the reading side as the console command
 * pao.extract_party_info. OutputPartyInfo gathers a PartyInfo snapshot. CreatePartyInfoCode
 * serializes four objects through PAO_Serializer with ByteSerializerRule and fixed member-order
 * strings, deflates the joined bytes and Base64-encodes them. ExtractPartyInfoCode reverses this:
 * it decodes, inflates, reads the four blocks back in the same order with ByteDeserializerRule,
 * and formats each member with DisplayRule. Both sides read the same order strings, so editing one
 * changes the byte layout, and codes made before the edit no longer decode correctly.
 */
using HarmonyLib;
using PartyAiOverhaulAndCommands.Behaviors;
using PartyAIOverhaulCommands;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    /// <summary>
    /// Carries the console command; it subscribes to no events and saves nothing.
    /// </summary>
    public class PAO_DebugPartyInfoBehavior : CampaignBehaviorBase
    {
		public override void RegisterEvents()
		{
		}

		public override void SyncData(IDataStore dataStore)
		{
			if (dataStore.IsLoading)
			{
			}
		}

		[CommandLineFunctionality.CommandLineArgumentFunction("extract_party_info", "pao")]
		private static string CMD_ExtractPartyInfo(List<string> strings)
		{
			// pao.extract_party_info

			string text = "Format is \"pao.extract_party_info [code]\".";
			text += "\n\nNote:\nThe console does not support multiple languages, so viewing the contents of code created in languages other than English will result in garbled text.\nData copied to the clipboard is normal.";
			if (CampaignCheats.CheckParameters(strings, 0) || CampaignCheats.CheckHelp(strings))
			{
				return text;
			}
			// Only the text before the first '|' is taken as the code, trimmed of surrounding
			// spaces.
			string code = CampaignCheats.ConcatenateString(strings).Split('|')[0].Trim();

			text = new PAO_DebugPartyInfo().ExtractPartyInfoCode(code);
			// Comparing against the literal failure text of ExtractPartyInfoCode keeps an invalid
			// code off the clipboard.
			if (text != "Invalid code.")
			{
				System.Windows.Forms.Clipboard.SetText(text);
				text += "\n\nThe same content was copied to the clipboard.";
			}

			// Round-tripping through ASCII replaces each non-ASCII character with '?' for the
			// console, after the clipboard has already received the full text.
			text = Encoding.ASCII.GetString(Encoding.Convert(Encoding.UTF8, Encoding.ASCII, Encoding.UTF8.GetBytes(text)));

			return text;
		}
	}

	public class PAO_DebugPartyInfo
    {
		/// <summary>
		/// Returns the code and copies it to the clipboard only when both heroes belong to the same
		/// non-null clan; otherwise it returns an empty string and shows nothing. Clan, kingdom and
		/// mercenary status come from player, and the rest comes from target.
		/// </summary>
		public string OutputPartyInfo(Hero player, Hero target)
        {
			string result = "";

			if (player != null && target != null && player.Clan != null && target.Clan != null && player.Clan == target.Clan)
            {
				PartyInfo partyInfo = new PartyInfo()
				{
					Clan = player.Clan.Name.ToString(),
					Kingdom = player.Clan.Kingdom != null ? player.Clan.Kingdom.Name.ToString() : "null",
					Mercenary = player.Clan.IsUnderMercenaryService,
					GameVer = TaleWorlds.Engine.EngineController.GetVersionStr(),

					Party = target.PartyBelongedTo != null && target.PartyBelongedTo.Name != null ? target.PartyBelongedTo.Name.ToString() : "null",
					Army = target.PartyBelongedTo != null && target.PartyBelongedTo.Army != null ? target.PartyBelongedTo.Army.Name.ToString() : "null",
					Player = target == Hero.MainHero,
					Lord = target.IsLord,
					Companion = target.IsPlayerCompanion,
					Relation = CharacterRelationManager.GetHeroRelation(player, target),
				};
				// If either order is null, it still encodes, as the single zero presence byte
				// written by ByteSerialize3.
				result = CreatePartyInfoCode(partyInfo, PartyAIOverhaulCommands.Config.Value, target.getOrder(), target.getPerpetualOrder());
				System.Windows.Forms.Clipboard.SetText(result);
				InformationManager.ShowInquiry(new InquiryData("Success", new TextObject("{=pao.option.debug.party.info.code.clipboard}The party information code was successfully retrieved and copied to the clipboard.").ToString(), true, false, "OK", "", null, null, ""));
            }

			return result;
		}

		private byte[] Compress(byte[] data)
        {
			byte[] result = null;
			using (var origin = new MemoryStream(data))
			using (var compStream = new MemoryStream())
			{
				// The DeflateStream must be disposed before ToArray, so that its final compressed
				// block is flushed into compStream; reading inside the using would give truncated
				// data.
				using (DeflateStream def = new DeflateStream(compStream, CompressionMode.Compress))
					origin.CopyTo(def);
				result = compStream.ToArray();
			}
			return result;
		}
		private byte[] Decompress(byte[] zip)
		{
			byte[] result = null;
			using (var destination = new MemoryStream())
			using (var compStream = new MemoryStream(zip))
			{
				// Malformed input throws here, and ExtractPartyInfoCode catches it.
				using (DeflateStream def = new DeflateStream(compStream, CompressionMode.Decompress))
					def.CopyTo(destination);
				result = destination.ToArray();
			}
			return result;
		}

		private string CreatePartyInfoCode(PartyInfo partyInfo, PartyAIOverhaulCommands.Config config, PartyAIOverhaulCommands.PartyOrder partyOrder, PartyPerpetualOrder perpetualOrder)
		{
			PAO_Serializer serializer = new PAO_Serializer(new Func<object, object>((value) => ByteSerializerRule(value)));
			var partyInfoBytes = serializer.ByteSerialize3(partyInfo, fieldOrder: null, propertyOrder: PartyInfoOrders);
			var configBytes = serializer.ByteSerialize3(config, fieldOrder: null, propertyOrder: ConfigOrders);
			var orderBytes = serializer.ByteSerialize3(partyOrder, fieldOrder: null, propertyOrder: OrderOrders);
			var perpetualOrderBytes = serializer.ByteSerialize3(perpetualOrder, fieldOrder: null, propertyOrder: PerpetualOrders);
			// The blocks are joined with no separators or lengths. The reader finds their
			// boundaries only through each block's presence byte and the member order.
			var bytes = partyInfoBytes.Concat(configBytes).Concat(orderBytes).Concat(perpetualOrderBytes).ToArray();

			return Convert.ToBase64String(Compress(bytes));
		}

		public string ExtractPartyInfoCode(string code)
		{
			string result = "";
			// Any failure, such as bad Base64, corrupt deflate data, running out of bytes or an
			// unhandled member type, collapses to the single "Invalid code." result.
			try
			{
				byte[] data = Convert.FromBase64String(code);
				byte[] resultBytes = Decompress(data);
				using (var deserializer = new PAO_Deserializer(ByteDeserializerRule, DisplayRule, resultBytes))
				{
					// These four reads must stay in the same order as the four writes in
					// CreatePartyInfoCode, because each one continues where the shared reader
					// stopped.
					var partyInfoText = deserializer.ByteDeserialize2<PartyInfo>(fieldOrder: null, propertyOrder: PartyInfoOrders);
					var configText = deserializer.ByteDeserialize2<PartyAIOverhaulCommands.Config>(fieldOrder: null, propertyOrder: ConfigOrders);
					var orderText = deserializer.ByteDeserialize2<PartyAIOverhaulCommands.PartyOrder>(fieldOrder: null, propertyOrder: OrderOrders);
					var perpetualOrderText = deserializer.ByteDeserialize2<PartyPerpetualOrder>(fieldOrder: null, propertyOrder: PerpetualOrders);

					StringBuilder sb = new StringBuilder();
					sb.AppendLine("#PartyInfo");
					sb.AppendLine(partyInfoText);
					sb.AppendLine("#Config");
					sb.AppendLine(configText);
					sb.AppendLine("#Order");
					sb.AppendLine(orderText);
					sb.AppendLine("#PerpetualOrder");
					sb.AppendLine(perpetualOrderText);

					result = sb.ToString();
				}
			}
			catch
			{
				result = "Invalid code.";
			}

			return result;
		}

		/// <summary>
		/// Text counterpart of ByteSerializerRule. Parties, settlements and heroes become their
		/// names, the two enums become their names, null becomes "null", and any other value is
		/// returned unchanged.
		/// </summary>
		public object SerializerRule(object value)
		{
			if (value == null) { return "null"; }

			string ret = "";

			Type type = value.GetType();
			if (type == typeof(MobileParty))
			{
				ret = (value as MobileParty).Name.ToString();
			}
			else if(type == typeof(Settlement))
			{
				ret = (value as Settlement).Name.ToString();
			}
			else if (type == typeof(AiBehavior))
			{
				ret = ((AiBehavior)value).ToString();
			}
			else if (type == typeof(Hero))
			{
				ret = (value as Hero).Name.ToString();
			}
			else if (type == typeof(PartyPerpetualOrder.EnumPrisonerOrder))
			{
				ret = ((PartyPerpetualOrder.EnumPrisonerOrder)value).ToString();
			}

			if (ret == "") { return value; }
			return ret;
		}

		/// <summary>
		/// Encodes one member value, and the bytes for each type must match what
		/// ByteDeserializerRule reads. Names become length-prefixed UTF-8 strings. Enums and ints
		/// take 4 bytes, floats 4 bytes and bools 1 byte, all in BitConverter's machine byte order.
		/// A null becomes one zero byte, which ReadString later reads as an empty string. Any other
		/// type throws.
		/// </summary>
		public object ByteSerializerRule(object value)
        {
			if (value == null) { return new byte[1] { 0 }; }

			byte[] ret = null;

			Type type = value.GetType();
			if (type == typeof(MobileParty))
			{
				ret = GetStringBytes((value as MobileParty).Name.ToString());
			}
			else if (type == typeof(Settlement))
			{
				ret = GetStringBytes((value as Settlement).Name.ToString());
			}
			else if (type == typeof(AiBehavior))
			{
				ret = BitConverter.GetBytes((int)value);
			}
			else if (type == typeof(Hero))
			{
				ret = GetStringBytes((value as Hero).Name.ToString());
			}
			else if (type == typeof(PartyPerpetualOrder.EnumPrisonerOrder))
			{
				ret = BitConverter.GetBytes((int)value);
			}
			else if (type == typeof(string))
            {
				ret = GetStringBytes(value as string);
			}
			else if(type == typeof(int))
            {
				ret = BitConverter.GetBytes((int)value);
			}
			else if (type == typeof(float))
			{
				ret = BitConverter.GetBytes((float)value);
			}
			else if (type == typeof(bool))
			{
				ret = BitConverter.GetBytes((bool)value);
			}

			if (ret == null) { throw new NotImplementedException(); }
			return ret;
		}

		/// <summary>
		/// Reads one member by its declared type and always returns display text, not a typed
		/// value. References come back as the names that were written, not as game objects.
		/// </summary>
		public object ByteDeserializerRule(Type type, BinaryReader reader)
        {
			string ret = null;
			// Heroes, parties and settlements were written as names, so all four of these types
			// share the string reader.
			if (new[] { typeof(MobileParty), typeof(Settlement), typeof(Hero), typeof(string) }.Any(x => x == type))
			{
				ret = ReadString(reader);
			}
			else if (type == typeof(AiBehavior))
			{
				ret = ((AiBehavior)reader.ReadInt32()).ToString();
			}
			else if (type == typeof(PartyPerpetualOrder.EnumPrisonerOrder))
			{
				ret = ((PartyPerpetualOrder.EnumPrisonerOrder)reader.ReadInt32()).ToString();
			}
			else if (type == typeof(int))
			{
				ret = reader.ReadInt32().ToString();
			}
			else if (type == typeof(float))
			{
				ret = reader.ReadSingle().ToString();
			}
			else if (type == typeof(bool))
			{
				ret = reader.ReadBoolean().ToString();
			}

			if (ret == null) { throw new NotImplementedException(); }
			return ret;

		}

		private string ReadString(BinaryReader reader)
        {
			// The length prefix is a single byte, so at most 255 encoded bytes are read.
			int length = reader.ReadByte();
			byte[] bytes = reader.ReadBytes(length);
			return Encoding.UTF8.GetString(bytes);
		}

		private byte[] GetStringBytes(string str)
        {
			// Capping at 60 UTF-16 characters keeps the UTF-8 byte count at 180 or less, so it
			// fits the one-byte length prefix. For example, a 70-character name is cut to its
			// first 60 characters.
			var text = str.Substring(0, str.Length <= 60 ? str.Length : 60);
			return new byte[1] { (byte)Encoding.UTF8.GetByteCount(text) }.Concat(Encoding.UTF8.GetBytes(text)).ToArray();
		}

		/// <summary>
		/// Builds one output line. For any type but PartyInfo, a value whose text differs from the
		/// freshly constructed default is starred and followed by that default. For example, a
		/// value 2 with default 1 prints as "* Name:2 (1)", while an equal value prints as
		/// "Name:2". The comparison works on formatted text because data arrives as a string from
		/// ByteDeserializerRule, while compData is the real default.
		/// </summary>
		public string DisplayRule(Type type, MemberInfo info, object data, object compData)
		{
			string ret = "";

			bool enableColour = true;
			if (type == typeof(PartyInfo))
			{
				enableColour = false;
			}

			var dataStr = string.Format("{0}", data);
			var dataStrComp = string.Format("{0}", compData);
			if (!enableColour || dataStr == dataStrComp)
			{
				ret = string.Format("{0}:{1}", info.Name, data);
			}
			else
			{
				ret = string.Format("* {0}:{1} ({2})", info.Name, data, compData);
			}

			return ret;
		}

		/// <summary>
		/// These member-order strings are shared by writer and reader. Each comma-separated name
		/// must be a public instance property of its type, and its position fixes where that
		/// member's bytes sit in the code.
		/// </summary>
		private string PartyInfoOrders { get; set; } = "Clan,Kingdom,Mercenary,GameVer,Party,Army,Player,Lord,Companion,Relation";
		private string ConfigOrders { get; set; } = 
			"RelationRaidingPositiveMultMin,RelationRaidingNegativeMultMax,RelationSiegingPositiveMultMin,RelationSiegingNegativeMultMax," +
			"SameCultureRaidingMult,SameCultureSiegingMult,OrderEscortEngageHoldKey,EnableDebugCancelAllOrders,MinimumDaysFoodToLastWhileBuyingFood," +
			"ClanPartyGoldLimitToTakeFromTreasury,EnableBorderOnlySieges,StringMark,ArmyMemberMemoIntervalDays,OverrideMilitaryMusterRules,ArmyAutoRejoin," +
			"NoGarrisonParty,PartyUnlimitedWageFix,CaptureHeroPlus,ExpandingPartyPriority,ReviveParty,DebugNoLeaderHeroParty";
		private string OrderOrders { get; set; } = 
			"TargetParty,TargetSettlement,Behavior,ScoreMultiplier,ScoreMinimum,HostileSettlementsScoreMultiplier,FriendlyVillagesScoreMultiplier,PartyMaintenanceScoreMultiplier," +
			"OwnClanVillagesScoreMultiplier,LeaveTroopsToGarrisonOtherClans,AllowRaidingVillages,AllowJoiningArmies,TempTargetParty," +
			"OwnerParty,OwnerHero,AvoidInitiative,AttackInitiative,StopRecruitingTroops,StopTakingPrisoners,Action";
		private string PerpetualOrders { get; set; } = "OwnerHero,RecruitFromPrisoners,PrisonerOrder,RecruitTroops,PartyWageLimit";

		/// <summary>
		/// Snapshot of the player's clan and the target hero. It has only public properties so the
		/// serializer can reach them by reflection, and a parameterless constructor for
		/// ByteDeserialize2's default instance.
		/// </summary>
		public class PartyInfo
        {
			public string Clan { get; set; }
			public string Kingdom { get; set; }
			public bool Mercenary { get; set; }
			public string GameVer { get; set; }
			public string Party { get; set; }
			public string Army { get; set; }
			public bool Player { get; set; }
			public bool Lord { get; set; }
			public bool Companion { get; set; }
			public int Relation { get; set; }
		}
	}
}
