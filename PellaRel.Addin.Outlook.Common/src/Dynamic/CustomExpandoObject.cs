using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PellaRel.Addin.Outlook.Common.Dynamic
{
	/// <summary>
	/// An object with typed properties and a bag of named values beside them. Names that start
	/// with '_' hold local state; the others are the record's data fields, which RawData reads and
	/// writes as one JSON object. As JSON the object is its typed properties (those with a public
	/// setter) and its data fields; a field that fits no typed property is read into the bag.
	/// Setting a value tells a bound view that the value of that name changed.
	/// </summary>
	[JsonConverter(typeof(CustomExpandoObjectConverter))]
	public class CustomExpandoObject : DynamicObject, INotifyPropertyChanged
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public object Get(string name)
		{
			object value;
			return values.TryGetValue(name, out value) ? value : null;
		}

		/// <summary>
		/// A missing value gives default(T); a JSON value or a value of another simple type is
		/// converted to T.
		/// </summary>
		public T Get<T>(string name)
		{
			object value = Get(name);
			if (value == null)
			{
				return default(T);
			}
			if (value is T)
			{
				return (T)value;
			}
			if (value is JToken)
			{
				return ((JToken)value).ToObject<T>();
			}
			if (value is CustomExpandoObject || value is List<object>)
			{
				return JToken.FromObject(value).ToObject<T>();
			}
			return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
		}

		public void Set(string name, object value)
		{
			values[name] = value;
			NotifyPropertyChanged(name);
		}

		public void Delete(string name)
		{
			values.Remove(name);
		}

		/// <summary>
		/// The data fields as a JSON object, or null when there are none. Setting it replaces the
		/// data fields and keeps the local ones.
		/// </summary>
		[JsonIgnore]
		public virtual string RawData
		{
			get
			{
				var data = values.Where(v => !IsLocal(v.Key)).ToDictionary(v => v.Key, v => v.Value);
				return data.Count == 0 ? null : JsonConvert.SerializeObject(data);
			}
			set
			{
				foreach (var name in values.Keys.Where(k => !IsLocal(k)).ToList())
				{
					values.Remove(name);
				}
				if (!string.IsNullOrEmpty(value))
				{
					// Only the data fields: the typed properties keep their values.
					foreach (var property in JObject.Parse(value).Properties())
					{
						Set(property.Name, ToValue(property.Value));
					}
				}
			}
		}

		/// <summary>
		/// Merges the fields of a JSON object into the data fields and sets the typed properties
		/// that they name, as reading the object from JSON does (a reload updates them).
		/// </summary>
		public void UpdateRawData(string json)
		{
			foreach (var property in JObject.Parse(json).Properties())
			{
				Set(property.Name, ToValue(property.Value));
				CustomExpandoObjectConverter.SetTypedProperty(this, property, JsonSerializer.CreateDefault());
			}
		}

		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			result = Get(binder.Name);
			return true;
		}

		public override bool TrySetMember(SetMemberBinder binder, object value)
		{
			Set(binder.Name, value);
			return true;
		}

		public override IEnumerable<string> GetDynamicMemberNames()
		{
			return values.Keys.Where(k => !IsLocal(k)).ToList();
		}

		private static bool IsLocal(string name)
		{
			return name.StartsWith("_");
		}

		/// <summary>
		/// A JSON object becomes a CustomExpandoObject and an array a list, so that nested fields
		/// read dynamically give plain values.
		/// </summary>
		private static object ToValue(JToken token)
		{
			if (token is JObject)
			{
				var value = new CustomExpandoObject();
				foreach (var property in ((JObject)token).Properties())
				{
					value.Set(property.Name, ToValue(property.Value));
				}
				return value;
			}
			if (token is JArray)
			{
				return token.Select(ToValue).ToList();
			}
			return token is JValue ? ((JValue)token).Value : token;
		}

		//-----------------------------------------------------------------------------------------

		private class CustomExpandoObjectConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType)
			{
				return typeof(CustomExpandoObject).IsAssignableFrom(objectType);
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				if (reader.TokenType == JsonToken.Null)
				{
					return null;
				}

				var target = (CustomExpandoObject)(existingValue ?? Activator.CreateInstance(objectType));
				foreach (var property in JObject.Load(reader).Properties())
				{
					if (!SetTypedProperty(target, property, serializer))
					{
						target.Set(property.Name, ToValue(property.Value));
					}
				}
				return target;
			}

			/// <summary>
			/// Sets the typed property that the field names (ignoring case); false when there is
			/// none or the value does not fit it.
			/// </summary>
			internal static bool SetTypedProperty(CustomExpandoObject target, JProperty property, JsonSerializer serializer)
			{
				var info = GetTypedProperties(target.GetType()).FirstOrDefault(p => string.Equals(p.Name, property.Name, StringComparison.OrdinalIgnoreCase));
				try
				{
					if (info != null)
					{
						info.SetValue(target, property.Value.ToObject(info.PropertyType, serializer), null);
						return true;
					}
				}
				catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is FormatException || ex is InvalidCastException)
				{
					// A value that does not fit the typed property is kept in the bag.
				}
				return false;
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				var target = (CustomExpandoObject)value;
				var properties = GetTypedProperties(value.GetType());
				writer.WriteStartObject();
				foreach (var info in properties)
				{
					writer.WritePropertyName(info.Name);
					serializer.Serialize(writer, info.GetValue(value, null));
				}
				foreach (var name in target.GetDynamicMemberNames().Where(n => !properties.Any(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))))
				{
					writer.WritePropertyName(name);
					serializer.Serialize(writer, target.Get(name));
				}
				writer.WriteEndObject();
			}

			private static List<PropertyInfo> GetTypedProperties(Type type)
			{
				return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
					.Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && !Attribute.IsDefined(p, typeof(JsonIgnoreAttribute)))
					.ToList();
			}
		}
	}
}
