/*
 * A source field tied to a table column. Its Type starts as "String", the Name of System.String,
 * until it is set otherwise.
 */
namespace PellaRel.DataService.Meta.Model.Elements
{
	public class MappedMetadataField : MappedMetadataProperty
	{
		public string Column { get; set; }
		public bool IsDescriptor { get; set; }
		public bool DisplayInBrowser { get; set; }
		public bool UseInEditor { get; set; }
		public bool BelongsToAnEditableTable { get; set; }

		public MappedMetadataField()
		{
			Type = typeof(string).Name;
		}
	}
}
