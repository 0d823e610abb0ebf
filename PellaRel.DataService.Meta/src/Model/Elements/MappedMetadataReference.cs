/*
 * A link from one source to another that pairs Columns with RefColumns. By default its Type is
 * "Int32" and its relationship is one_to_one.
 */
using System;

namespace PellaRel.DataService.Meta.Model.Elements
{
	/// <summary>
	/// Values are the distinct powers of two 1, 2, 4 and 8.
	/// </summary>
	public enum MappedSourceRelationship
	{
		one_to_one = 1,
		one_to_many = 2,
		many_to_one = 4,
		many_to_many = 8
	}

	public class MappedMetadataReference : MappedMetadataProperty
	{
		public string Source { get; set; }
		public string[] Columns { get; set; }
		public string[] RefColumns { get; set; }
		public MappedSourceRelationship Relationship { get; set; }

		public MappedMetadataReference()
		{
			Type = typeof(int).Name;
			Relationship = MappedSourceRelationship.one_to_one;
		}
	}
}
