namespace PellaRel.Studio.Meta
{
	/// <summary>
	/// Represents the behaviour of the entity data editor.
	/// </summary>
	public enum EditorPresentationBehaviour
	{
		/// <summary>
		/// Default is 0 and is the value of an unset field.
		/// </summary>
		Default,
		SearchPanel,
		Template,
		DesignerMode,
	}
}
