using System.Reflection;

[assembly: AssemblyTitle("EndPointThreatAnalysis")]
[assembly: AssemblyProduct("EndPointThreatAnalysis")]
[assembly: AssemblyVersion("3004.0.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EndPointThreatAnalysis.Tests")]
