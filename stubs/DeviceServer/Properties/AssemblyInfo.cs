// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the version it reports to its clients.
using System.Reflection;

[assembly: AssemblyTitle("Topas4Server")]
[assembly: AssemblyVersion("2.0.0.0")]
[assembly: AssemblyFileVersion("2.0.0.0")]
