/*
 * Describes a named action that carries a SQL script and a kind from MappedMetadataActionType,
 * whose default is None.
 */
namespace PellaRel.DataService.Meta.Model.Elements
{
	public enum MappedMetadataActionType
	{
		None,
		Scalar,
		Composite,
		Collection,
		Xml
	}

	public class MappedMetadataAction
	{
		public string Name { get; set; }
		public string SqlScript { get; set; }
		public MappedMetadataActionType Type { get; set; }
	}
}
