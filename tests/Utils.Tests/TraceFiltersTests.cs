/*
 * Checks that FilteredTextTraceListener with a SimpleMessageFilter stamps each written line with a
 * date and time and drops the messages the filter rejects.
 */
using System;
using System.IO;
using TraceFilters;
using Xunit;

public class TraceFiltersTests
{
	[Fact]
	public void Listener_TimeStampsLinesAndDropsForbidden()
	{
		var sw = new StringWriter();
		var l = new FilteredTextTraceListener(sw, "t") { Filter = new SimpleMessageFilter() };
		l.WriteLine("hello");
		l.WriteLine("Direct3D9 init");
		l.Write("Xccelerator");
		l.Flush();
		// Only the hello line survives, because the two rejected writes leave no text, not even a
		// newline.
		Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d hello\r?\n$", sw.ToString());
	}

	[Theory]
	[InlineData(true, "")]
	[InlineData(false, "direct3d9")]
	public void Listener_NoPrefixForEmptyOrDisabled_FilterIsCaseSensitive(bool addDateTime, string message)
	{
		var sw = new StringWriter();
		var l = new FilteredTextTraceListener(sw, "t") { Filter = new SimpleMessageFilter(), AddDateTime = addDateTime };
		l.Write(message);
		l.Flush();
		Assert.Equal(message, sw.ToString());
	}
}
