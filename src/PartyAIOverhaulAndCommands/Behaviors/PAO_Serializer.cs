/*
 * Reflection-based writer and reader for flat objects, driven by caller-supplied rules for each
 * value. PAO_Serializer turns each public field and property value into text or bytes through its
 * Rule. The ByteSerialize variants differ in whether member order comes from reflection or from
 * comma-separated name lists, and ByteSerialize3 adds a leading presence byte. PAO_Deserializer
 * walks one buffer with a single BinaryReader, so consecutive ByteDeserialize2 calls consume
 * consecutive blocks and must follow the order they were written in. Neither side stores member
 * names or lengths, so writer and reader must agree on order and on how each type is encoded.
 */
using Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PartyAiOverhaulAndCommands.Behaviors
{
    public class PAO_Serializer
    {
        /// <summary>
        /// Maps one member value to its output; the byte methods expect it to return a byte[].
        /// </summary>
        private Func<object, object> Rule { get; set; }

        public PAO_Serializer(Func<object, object> func)
        {
            Rule = func;
        }

        /// <summary>
        /// Writes one "Name:value" line per public field, then per public property, in reflection
        /// order.
        /// </summary>
        public string Serialize(object data)
        {
            var type = data.GetType();
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

            var sb = new StringBuilder();
            foreach (var field in fields)
            {
                sb.AppendLine($"{field.Name}:{Rule.Invoke(field.GetValue(data))}");
            }
            foreach (var property in properties)
            {
                sb.AppendLine($"{property.Name}:{Rule.Invoke(property.GetValue(data))}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes fields, then properties, in reflection order, which is unspecified. It pairs with
        /// ByteDeserialize, not ByteDeserialize2.
        /// </summary>
        public byte[] ByteSerialize(object data)
        {
            var type = data.GetType();
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

            List<byte[]> list = new List<byte[]>();
            foreach (var field in fields)
            {
                list.Add(Rule.Invoke(field.GetValue(data)) as byte[]);
            }
            foreach (var property in properties)
            {
                list.Add(Rule.Invoke(property.GetValue(data)) as byte[]);

            }

            return list.SelectMany(x => x).ToArray();
        }

        public byte[] ByteSerialize2(object data, string fieldOrder = null, string propertyOrder = null)
        {
            var type = data.GetType();
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

            List<byte[]> list = new List<byte[]>();
            // Each listed name must match a member exactly; First throws on a missing name, so a
            // misspelt order string fails the whole call.
            if (fieldOrder != null)
            { 
                var fieldNames = fieldOrder.Split(',');
                foreach (var order in fieldNames)
                {
                    var field = fields.Where(x => x.Name == order).First();
                    list.Add(Rule.Invoke(field.GetValue(data)) as byte[]);
                }
            }
            if (propertyOrder != null)
            {
                var propertyNames = propertyOrder.Split(',');
                foreach (var order in propertyNames)
                {
                    var property = properties.Where(x => x.Name == order).First();
                    list.Add(Rule.Invoke(property.GetValue(data)) as byte[]);
                }
            }
            return list.SelectMany(x => x).ToArray();
        }

        /// <summary>
        /// Uses typeof(T) rather than the runtime type, so only members visible on T are written.
        /// For example, a subclass instance passed as its base type writes only the base's members.
        /// </summary>
        public byte[] ByteSerialize3<T>(T data, string fieldOrder = null, string propertyOrder = null) where T : class
        {
            var type = typeof(T);
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

            List<byte[]> list = new List<byte[]>();

            // The presence byte is 1 before the members, or a lone 0 for null, which lets
            // ByteDeserialize2 skip the block.
            if (data != null)
            {
                list.Add(new byte[1] { 1 });
            }
            else
            {
                list.Add(new byte[1] { 0 });
            }

            if (data != null)
            {
                if (fieldOrder != null)
                {
                    var fieldNames = fieldOrder.Split(',');
                    foreach (var order in fieldNames)
                    {
                        var field = fields.Where(x => x.Name == order).First();
                        list.Add(Rule.Invoke(field.GetValue(data)) as byte[]);
                    }
                }
                if (propertyOrder != null)
                {
                    var propertyNames = propertyOrder.Split(',');
                    foreach (var order in propertyNames)
                    {
                        var property = properties.Where(x => x.Name == order).First();
                        list.Add(Rule.Invoke(property.GetValue(data)) as byte[]);
                    }
                }
            }

            return list.SelectMany(x => x).ToArray();
        }

        /// <summary>
        /// Yields the arrays' bytes in list order, the same sequence SelectMany produces.
        /// </summary>
        private IEnumerable<byte> FlatByteArray(List<byte[]> list)
        {
            foreach (var array in list)
            {
                foreach (var data in array)
                {
                    yield return data;
                }
            }
        }

		/// <summary>
		/// Lists public field names, then property names, in reflection order.
		/// </summary>
		public static string[] CreateFormatMap<T>() where T : class
		{
			var type = typeof(T);
			PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
			FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
			List<string> list = new List<string>();
			foreach (var field in fields)
			{
				list.Add(field.Name);
			}
			foreach (var property in properties)
			{
				list.Add(property.Name);
			}
			return list.ToArray();
		}
	}

    /// <summary>
    /// Owns a MemoryStream and BinaryReader over the whole buffer. The reader's position carries
    /// across calls, and Dispose closes both.
    /// </summary>
    public class PAO_Deserializer : IDisposable
    {
        public delegate object PAO_DeserializeRule(Type type, BinaryReader reader);
        private PAO_DeserializeRule Rule { get; set; }

		public delegate string PAO_DisplayRule(Type type, MemberInfo info, object data, object compData);
		private PAO_DisplayRule DisplayRule { get; set; }

		private byte[] Data { get; set; }
		private MemoryStream Memory { get; set; }
		private BinaryReader Reader { get; set; }

        public PAO_Deserializer(PAO_DeserializeRule func, PAO_DisplayRule displayFunc, byte[] data)
        {
            Rule = func;
			DisplayRule = displayFunc;
			Data = data;
			Memory = new MemoryStream(Data);
			Reader = new BinaryReader(Memory);
		}

		public void Dispose()
		{
			Reader.Dispose();
			Memory.Dispose();
		}

		/// <summary>
		/// Counterpart of ByteSerialize: it reads no presence byte, follows reflection order, and
		/// renders each value Rule returns as "Name:value".
		/// </summary>
		public string ByteDeserialize<T>() where T : class
        {
			var type = typeof(T);
			PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
			FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

			StringBuilder sb = new StringBuilder();
			foreach (var field in fields)
			{
				var value = Rule.Invoke(field.FieldType, Reader);
				sb.AppendLine($"{field.Name}:{value}");
			}
			foreach (var property in properties)
			{
				var value = Rule.Invoke(property.PropertyType, Reader);
				sb.AppendLine($"{property.Name}:{value}");
			}
			return sb.ToString();
		}

        public string ByteDeserialize2<T>(string fieldOrder = null, string propertyOrder = null) where T : class
		{
			var type = typeof(T);
			PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
			FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

			// A default instance, created with T's parameterless constructor before any read,
			// supplies the comparison values for DisplayRule.
			var defaults = Activator.CreateInstance(type) as T;

			StringBuilder sb = new StringBuilder();
			// A presence byte other than 1 yields an empty string and consumes only that one byte.
			if (Reader.ReadByte() == 1)
			{
				if (fieldOrder != null)
				{
					var fieldNames = fieldOrder.Split(',');
					foreach (var order in fieldNames)
					{
						var field = fields.Where(x => x.Name == order).First();
						var value = Rule.Invoke(field.FieldType, Reader);
						var defaultValue = field.GetValue(defaults);
						sb.AppendLine(DisplayRule.Invoke(type, field, value, defaultValue));
					}
				}
				if (propertyOrder != null)
				{
					var propertyNames = propertyOrder.Split(',');
					foreach (var order in propertyNames)
					{
						var property = properties.Where(x => x.Name == order).First();
						var value = Rule.Invoke(property.PropertyType, Reader);
						var defaultValue = property.GetValue(defaults);
						sb.AppendLine(DisplayRule.Invoke(type, property, value, defaultValue));
					}
				}
			}
			return sb.ToString();
		}
	}
}
