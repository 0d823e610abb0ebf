using System.Reflection;
using System.Runtime.CompilerServices;

// Read by the About window (AboutViewModel).
[assembly: AssemblyTitle("PellaRel Inbox Insights Outlook Plugin")]
[assembly: AssemblyProduct("PellaRel Inbox Insights")]
[assembly: AssemblyCopyright("Copyright © PellaRel")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

[assembly: InternalsVisibleTo("PellaRel.Tests")]
