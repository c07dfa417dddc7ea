using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Input;
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using PostSharp.Aspects;
using PostSharp.Reflection;
using Xunit;

public class TelemetryTests
{
    class MemoryChannel : ITelemetryChannel
    {
        public List<ITelemetry> Sent = new List<ITelemetry>();
        public int Flushes;
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Sent.Add(item);
        public void Flush() => Flushes++;
        public void Dispose() { }
    }

    public class Sample : IDisposable
    {
        public EventTelemetry Intercepted;
        public void Run(int x) { }
        public static void StaticRun(int x) { }
        void Hidden() { }
        public int Prop { get; set; }
        public void Dispose() { }
        [IgnoreTelemetry] public void Ignored() { }
        [GeneratedCode("t", "1")] public void Generated() { }
        [ModifyTelemetry] public void Modify(EventTelemetry e) => e.Properties["Mod"] = "1";
        [InterceptTelemetry] public void Intercept(EventTelemetry e) => Intercepted = e;
    }

    public class Props
    {
        public string Name { get; set; }
        public static int Shared { get; set; }
        public int ReadOnly { get; }
        public int PrivateGet { private get; set; }
        public ICommand Cmd { get; set; }
        [IgnoreTelemetry] public int Ignored { get; set; }
    }

    readonly MemoryChannel channel = new MemoryChannel();
    readonly Sample sample = new Sample();

    public TelemetryTests()
    {
        TelemetryConfiguration.Active.InstrumentationKey = "00000000-0000-0000-0000-000000000001";
        TelemetryConfiguration.Active.TelemetryChannel = channel;
    }

    static MethodInfo Method(string name) => typeof(Sample).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    [Fact]
    public void CallsSetsAndExceptionsAreTracked()
    {
        var run = new MethodExecutionArgs(sample, new Arguments(7)) { Method = Method("Run") };
        new LogMethodAttribute().OnEntry(run);
        var props = new Props();
        new LogSetValueAttribute().OnSetValue(new LocationInterceptionArgs(props, new LocationInfo(typeof(Props).GetProperty("Name")), "a"));
        run.Exception = new InvalidOperationException("boom");
        new LogMethodExceptionAttribute().OnException(run);

        Assert.Equal(3, channel.Sent.Count);
        var call = (EventTelemetry)channel.Sent[0];
        Assert.Equal("Act", call.Name);
        Assert.Equal(new[] { "Sample", "Run", "7", "Method" }, new[] { call.Properties["Class"], call.Properties["Member"], call.Properties["Val"], call.Properties["ActKind"] });
        var set = (EventTelemetry)channel.Sent[1];
        Assert.Equal(new[] { "Name", "a", "SetProp" }, new[] { set.Properties["Member"], set.Properties["Val"], set.Properties["ActKind"] });
        Assert.Equal("a", props.Name);
        var error = (ExceptionTelemetry)channel.Sent[2];
        Assert.Same(run.Exception, error.Exception);
        Assert.Equal(SeverityLevel.Warning, error.SeverityLevel);
        Assert.Equal(1, channel.Flushes);
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(1, "<null>")]
    public void ValTellsNoArgumentFromNull(int count, string val)
    {
        new LogMethodAttribute().OnEntry(new MethodExecutionArgs(sample, new Arguments(new object[count])) { Method = Method("Run") });
        Assert.Equal(val, ((EventTelemetry)channel.Sent[0]).Properties["Val"]);
    }

    [Fact]
    public void ModifierRunsBeforeInterceptorThatReplacesSending()
    {
        var aspect = new LogMethodAttribute();
        aspect.CompileTimeInitialize(Method("Run"), new AspectInfo());
        aspect.OnEntry(new MethodExecutionArgs(sample, new Arguments(1)) { Method = Method("Run") });
        Assert.Empty(channel.Sent);
        Assert.Equal("1", sample.Intercepted.Properties["Mod"]);
    }

    [Fact]
    public void StaticMethodOfAClassWithInstanceHooksIsSentDirectly()
    {
        var method = typeof(Sample).GetMethod("StaticRun");
        var call = new LogMethodAttribute();
        call.CompileTimeInitialize(method, new AspectInfo());
        var error = new LogMethodExceptionAttribute();
        error.CompileTimeInitialize(method, new AspectInfo());
        var args = new MethodExecutionArgs(null, new Arguments(3)) { Method = method };
        call.OnEntry(args);
        args.Exception = new InvalidOperationException("boom");
        error.OnException(args);
        Assert.Equal("StaticRun", ((EventTelemetry)channel.Sent[0]).Properties["Member"]);
        Assert.Same(args.Exception, ((ExceptionTelemetry)channel.Sent[1]).Exception);
    }

    [Theory]
    [InlineData("Run", true, true)]
    [InlineData("Hidden", false, true)]
    [InlineData("get_Prop", false, false)]
    [InlineData("Dispose", false, false)]
    [InlineData("Ignored", false, false)]
    [InlineData("Generated", false, false)]
    [InlineData("Modify", false, false)]
    [InlineData("Intercept", false, false)]
    public void MethodAspectsSkip(string name, bool logged, bool exceptionLogged)
    {
        Assert.Equal(logged, new LogMethodAttribute().CompileTimeValidate(Method(name)));
        Assert.Equal(exceptionLogged, new LogMethodExceptionAttribute().CompileTimeValidate(Method(name)));
    }

    [Theory]
    [InlineData("Name", true)]
    [InlineData("Shared", false)]
    [InlineData("ReadOnly", false)]
    [InlineData("PrivateGet", false)]
    [InlineData("Cmd", false)]
    [InlineData("Ignored", false)]
    public void SetValueAspectTakesPublicWritableInstanceProperties(string name, bool logged)
    {
        var property = typeof(Props).GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
        Assert.Equal(logged, new LogSetValueAttribute().CompileTimeValidate(new LocationInfo(property)));
    }
}
