using System;

namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// Maintenance instructions the data service hands out at sign-in, identified by their Hash.
	/// </summary>
	public class ServiceInstructions
	{
		/// <summary>
		/// Raised when an instruction set with a new hash has been received.
		/// </summary>
		public static event Action<ServiceInstructions> OnChanged;

		public string Hash { get; set; }

		public bool ClearCache { get; set; }

		public bool ClearLogs { get; set; }

		public bool LogsOn { get; set; }

		public bool LogsOff { get; set; }

		/// <summary>
		/// Called by the data service client once it has filled in received instructions.
		/// </summary>
		public void RaiseChanged()
		{
			OnChanged?.Invoke(this);
		}
	}
}
