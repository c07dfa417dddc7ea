/*
 * Covers more of Utils: FireAndForgetTSVReader on tab- and semicolon-separated files, JSON deep
 * cloning, hashing and no-throw parsing, a HeterogenousArraySerializer for shape lists, exception
 * logging through Trace, UpdateStateHelper polling, EventRateCalculator and LimitedRateInvocation.
 * Data files come from a data folder beside the test assembly, and timing tests poll with WaitFor
 * instead of relying on one fixed sleep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TraceFilters;
using Utils;
using Xunit;

public interface IShape { string Type { get; } }
public class Circle : IShape { public double R { get; set; } public string Type => GetType().Name; }
public class Square : IShape { public double Side { get; set; } public string Type => GetType().Name; }
public class Drawing { public string Name { get; set; } public List<IShape> Shapes { get; set; } = new List<IShape>(); public List<double> Values { get; set; } = new List<double>(); }
/// <summary>
/// The round trip below expects the listed classes, told apart by the Type property value, to be
/// enough to rebuild Circle and Square inside a List&lt;IShape&gt;.
/// </summary>
public class ShapeSerializer : HeterogenousArraySerializer<IShape>
{
	protected override List<Type> PossibleTypesList => new List<Type> { typeof(Circle), typeof(Square) };
	protected override string TypePropertyName => "Type";
}

public class UtilsTests
{
	static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);

	/// <summary>
	/// Polls every 10 ms until the condition holds or 10 seconds pass. It never fails on its own,
	/// so the assertions after it decide the outcome.
	/// </summary>
	static void WaitFor(Func<bool> done) { var sw = Stopwatch.StartNew(); while (!done() && sw.ElapsedMilliseconds < 10000) Thread.Sleep(10); }

	[Fact]
	public void TsvReader_SplitsHeadersAndParsesColumns()
	{
		int calls = 0;
		// The settings callback runs exactly once per read, and the next test shows that its
		// changes take effect on the parse.
		var r = new FireAndForgetTSVReader().ReadFile(Data("table.tsv"), x => calls++);
		Assert.Equal(1, calls);
		// The lines before the numeric block become headers: here a title line and the
		// tab-separated column names.
		Assert.Equal(new[] { "Measurement log", "time\tpower" }, r.Headers);
		Assert.Equal(new[] { 0, 0.5, 1, 1.5, 2, 2.5 }, r.Data[0]);
		// An unparsable field becomes NaN instead of ending the read.
		Assert.Equal(new[] { 1.5, 2.25, 3, double.NaN, -0.4, 5 }, r.Data[1]);
	}

	[Fact]
	public void TsvReader_CallbackSetsDecimalMark()
	{
		var r = new FireAndForgetTSVReader().ReadFile(Data("table.tsv"), x => x.decimalSeparator = ',');
		// With ',' forced as the decimal mark, the fields that have a '.' fraction no longer parse
		// and turn into NaN, while the whole numbers stay.
		Assert.Equal(new[] { 0, double.NaN, 1, double.NaN, 2, double.NaN }, r.Data[0]);
	}

	[Fact]
	public void TsvReader_CommaDecimalSemicolonSeparated_BadFieldIsNaN()
	{
		var reader = new FireAndForgetTSVReader();
		var r = reader.ReadFile(Data("semicolon.csv"));
		// Without a callback the reader works out both marks itself: ',' for decimals and "; "
		// between fields.
		Assert.Equal(',', reader.decimalSeparator);
		Assert.Equal("; ", reader.separator);
		Assert.Equal(new[] { 0.5, 1.5, 2.5, 3.5, double.NaN }, r.Data[1]);
	}

	[Fact]
	public void DeepClone_CopiesGraphAndKeepsHash()
	{
		var d = new Drawing { Name = "a", Values = { 1, 2 } };
		var c = d.DeepCloneUsingJsonSerialization();
		Assert.NotSame(d.Values, c.Values);
		Assert.Equal(d.Values, c.Values);
		Assert.Equal("a", JsonSerializationHelpers.DeepCloneUsingJsonSerialization<Drawing>(d).Name);
		// Content-equal objects hash the same, so a deep clone keeps the hash. The hash is 32
		// lowercase hex digits.
		Assert.Equal(JsonSerializationHelpers.CalculateHashUsingJsonSerializer(d), JsonSerializationHelpers.CalculateHashUsingJsonSerializer(c));
		Assert.Matches("^[0-9a-f]{32}$", JsonSerializationHelpers.CalculateHashUsingJsonSerializer(d));
	}

	[Fact]
	public void HeterogenousArray_RoundTripsConcreteTypes()
	{
		var conv = new ShapeSerializer();
		var json = Newtonsoft.Json.JsonConvert.SerializeObject(new Drawing { Shapes = { new Circle { R = 2 }, new Square { Side = 3 } } }, conv);
		var back = JsonSerializationHelpers.ParseFromStringNoThrow<Drawing>(json, conv);
		Assert.Equal(2, Assert.IsType<Circle>(back.Shapes[0]).R);
		Assert.Equal(3, Assert.IsType<Square>(back.Shapes[1]).Side);
	}

	[Theory]
	[InlineData("{\"Shapes\":[{\"Type\":\"Triangle\"}]}", false)]
	[InlineData("{\"Shapes\":[", false)]
	[InlineData("null", true)]
	public void ParseNoThrow_Variants(string json, bool parses)
	{
		var conv = new ShapeSerializer();
		// Every input, even an unknown type name or truncated JSON, yields a Drawing with an empty
		// Shapes list instead of throwing.
		Assert.Empty(JsonSerializationHelpers.ParseFromStringNoThrow<Drawing>(json, conv).Shapes);
		// Both variants return null for the two failing inputs, but for the JSON literal null they
		// still return an object.
		Assert.Equal(parses, JsonSerializationHelpers.ParseFromStringNoThrowDefaultOnFail<Drawing>(json, conv) != null);
		Assert.Equal(parses, JsonSerializationHelpers.ParseFromStringNoThrowNullOnFail<Drawing>(json, conv) != null);
	}

	[Fact]
	public void SanityChecks_ReportMessages()
	{
		Assert.Equal("", JsonSerializationHelpers.CheckJsonSanity<Drawing>("{\"Name\":\"x\"}"));
		Assert.NotEqual("", JsonSerializationHelpers.CheckJsonSanity<Drawing>("{\"Name\":"));
		Assert.StartsWith("json file not found", JsonSerializationHelpers.CheckJsonFileSanity<Drawing>(Data("none.json")));
		// A file that exists but is not valid JSON yields a message ending with its path.
		Assert.EndsWith(" File: " + Data("table.tsv"), JsonSerializationHelpers.CheckJsonFileSanity<Drawing>(Data("table.tsv")));
	}

	[Fact]
	public void ExceptionLogger_WritesMessageAndInnerToTrace()
	{
		var sw = new StringWriter();
		var l = new FilteredTextTraceListener(sw, "test");
		// The listener joins the global Trace listeners only for this call and is removed in
		// finally, so other tests do not write into it.
		Trace.Listeners.Add(l);
		try { exceptionLogger.logException(new Exception("boom", new InvalidOperationException("inner"))); }
		finally { Trace.Listeners.Remove(l); }
		Assert.Contains("logException: caught : boom", sw.ToString());
		Assert.Contains("InvalidOperationException: inner", sw.ToString());
	}

	[Fact]
	public void UpdateStateHelper_PollsUntilDisposed()
	{
		int n = 0;
		using (var h = new UpdateStateHelper(TimeSpan.FromMilliseconds(20), () => Interlocked.Increment(ref n)))
		{
			WaitFor(() => n >= 3 && h.IsLastCallbackSuccessFull);
			Assert.True(h.IsLastCallbackSuccessFull);
			Assert.NotEqual(DateTime.MinValue, h.LastSuccessCallbackOn);
		}
		Assert.True(n >= 3);
	}

	[Fact]
	public void UpdateStateHelper_FailingAsyncCallback_IsCountedAndIgnored()
	{
		int failed = 0;
		// The async callback throws after yielding, so the failure surfaces from the awaited task.
		// With IgnoreExceptions set, the helper counts it, calls OnCallbackFailedAction and keeps
		// polling.
		using (var h = new UpdateStateHelper(TimeSpan.FromMilliseconds(20), async () => { await Task.Yield(); throw new InvalidOperationException(); }, TimeSpan.FromMilliseconds(50))
			{ IgnoreExceptions = true, OnCallbackFailedAction = () => Interlocked.Increment(ref failed) })
		{
			WaitFor(() => h.ExceptionCount >= 2 && Volatile.Read(ref failed) >= 2);
			Assert.True(h.ExceptionCount >= 2 && failed >= 2);
			Assert.False(h.IsLastCallbackSuccessFull);
			// No callback ever succeeded, so LastSuccessCallbackOn keeps its DateTime.MinValue
			// default.
			Assert.Equal(DateTime.MinValue, h.LastSuccessCallbackOn);
		}
	}

	[Fact]
	public void EventRate_ComputedOnlyAfterRange()
	{
		double reported = -1;
		var c = new EventRateCalculator { CalculationRange = TimeSpan.FromMilliseconds(200), OnNewRate = r => reported = r };
		c.Reset();
		for (int i = 0; i < 5; i++) c.EventHappened();
		// Inside the 200 ms CalculationRange no rate is computed yet, and the events only
		// accumulate in Counter.
		Assert.Equal(0, c.Rate);
		Assert.Equal(5, c.Counter);
		Thread.Sleep(250);
		c.EventHappened();
		// The first event after the range has passed computes the rate, reports it through
		// OnNewRate and resets Counter. The bounds are wide because sleep timing varies.
		Assert.InRange(c.Rate, 0.5, 30);
		Assert.Equal(c.Rate, reported);
		Assert.Equal(0, c.Counter);
	}

	[Fact]
	public void LimitedRate_SkipsCallsWithinInterval()
	{
		int n = 0;
		var slow = new LimitedRateInvocation(() => n++, TimeSpan.FromHours(1));
		slow.Do(); slow.Do();
		// The second Do falls inside the one-hour interval and is skipped.
		Assert.Equal(1, n);
		slow.ForceDo(); slow.Do();
		// ForceDo runs regardless of the interval, and the Do right after it is skipped again.
		Assert.Equal(2, n);
	}

	[Fact]
	public void LimitedRate_ReentrantSkippedAndThrowDoesNotBlock()
	{
		int n = 0;
		LimitedRateInvocation inv = null;
		// The action calls Do on itself, and that nested call is skipped while IsInInvocation is
		// set, so n rises only once per outer call.
		inv = new LimitedRateInvocation(() => { n++; inv.Do(); if (n == 1) throw new InvalidOperationException(); }, TimeSpan.Zero);
		Assert.Throws<InvalidOperationException>(() => inv.Do());
		// The exception propagates, but the flag is still cleared, so the next Do with a zero
		// interval runs again.
		Assert.False(inv.IsInInvocation);
		inv.Do();
		Assert.Equal(2, n);
	}
}
