/*
 * A named component holding an Action string, stored in a source's Components dictionary under its
 * Name.
 */
namespace PellaRel.DataService.Meta.Model.Elements
{
	public class MappedMetadataComponent
	{
		public string Name { get; set; }
		public string Action { get; set; }
	}
}
