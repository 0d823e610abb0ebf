using System.Diagnostics;

namespace PellaRel.Addin.Outlook.Storage.Cache
{
	/// <summary>
	/// Rendered by log4net as %property{sessionId}: the id of the user session that runs the
	/// process.
	/// </summary>
	public class SessionIdCapturer
	{
		private readonly int sessionId = Process.GetCurrentProcess().SessionId;

		public override string ToString()
		{
			return sessionId.ToString();
		}
	}
}
