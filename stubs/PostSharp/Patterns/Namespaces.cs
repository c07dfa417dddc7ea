// Stand-in for PostSharp (not served): namespaces that the code imports but takes no type from.
namespace PostSharp.Patterns.Collections { static class NamespaceMarker { } }
namespace PostSharp.Patterns.Collections.Advices { static class NamespaceMarker { } }
namespace PostSharp.Patterns.Common { static class NamespaceMarker { } }
namespace PostSharp.Patterns.Contracts { static class NamespaceMarker { } }
namespace PostSharp.Patterns.Diagnostics { static class NamespaceMarker { } }
namespace PostSharp.Patterns.Threading { static class NamespaceMarker { } }
namespace PostSharp.Patterns.Threading.Drivers { static class NamespaceMarker { } }
namespace PostSharp.Patterns.Utilities { static class NamespaceMarker { } }
