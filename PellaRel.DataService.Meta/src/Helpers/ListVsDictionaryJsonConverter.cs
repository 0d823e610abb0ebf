/*
 * Lets a name-keyed dictionary be stored in JSON as a plain array: writing emits only the values,
 * and reading rebuilds the dictionary keyed by each item's Name property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PellaRel.DataService.Meta.Helpers
{
	class ListVsDictionaryJsonConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return typeof(IDictionary).IsAssignableFrom(objectType);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Assumes a generic dictionary whose second type argument is the value type, e.g.
			// Dictionary<string, MappedMetadataField> gives MappedMetadataField.
			Type itemType = objectType.GetGenericArguments()[1];
			Type listType = typeof(List<>).MakeGenericType(new [] { itemType });

			var items = (serializer.Deserialize(reader, listType)) as IList;
			var result = (Activator.CreateInstance(objectType)) as IDictionary;

			var propertyName = itemType.GetProperty("Name");

			// IDictionary.Add throws when two items share a Name, so duplicate names fail
			// deserialization.
			foreach (var item in items) 
				result.Add(propertyName.GetValue(item, null), item);

			return result;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var result = (value as IDictionary).Values;
			serializer.Serialize(writer, result);
		}
	}
}
