using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("QuadrantsBeamPositioning.Tests")]
