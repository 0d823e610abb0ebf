/*
 * Base for fields and references, holding the name, a type name as text and a title.
 */
namespace PellaRel.DataService.Meta.Model.Elements
{
	public class MappedMetadataProperty
	{
		public string Name { get; set; }
		public string Type { get; set; }
		public string Title { get; set; }
	}
}
