// Stands in for System.Windows.Interactivity (Blend's behaviours, not served): the XAML namespace its
// types are named by.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactivity", "System.Windows.Interactivity")]
