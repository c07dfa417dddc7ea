// Stand-in for SciChart (not served): the XAML namespace its chart types are named by.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Axes")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Axes.LogarithmicAxis")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Axes.LabelProviders")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.RenderableSeries")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.ChartModifiers")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Model.DataSeries")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Numerics.TickProviders")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Data.Model")]
