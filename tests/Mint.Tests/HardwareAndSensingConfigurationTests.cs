/*
 * Round-trips the motors file through Json.NET and checks that each motor keeps its concrete
 * configuration type. It builds a motor's representational state and shows that sensing motor
 * names are filled only at run time. It checks that malformed JSON and a motor of an unrelated
 * type are refused, and it runs GenericConfigurationMigrator over steps listed out of order.
 * Sample files come from a data folder beside the test binaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mint.Configuration;
using Mint.Sensing;
using Newtonsoft.Json;
using Utils;
using Xunit;

public class HardwareAndSensingConfigurationTests
{
    static string Data(string name) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));

    /// <summary>
    /// Serializes with indentation and reads the text back, so only what survives serialization
    /// reaches the assertions.
    /// </summary>
    static T SaveAndLoad<T>(T configuration) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(configuration, Formatting.Indented));

    [Fact]
    public void HardwareConfiguration_LoadsChangesSavesAndLoadsBackWithMotorTypes()
    {
        var configuration = JsonConvert.DeserializeObject<HardwareConfiguration>(Data(ConfigurationFileNames.Motors));

        // The concrete motor types come from the file: Eth V0, piezo, then a plain
        // MotorConfiguration.
        var eth = Assert.IsType<EthV0MotorConfiguration>(configuration.Motors[0]);
        Assert.Equal(6295, eth.Int_Speed);
        Assert.Equal("x*2", eth.SuperUnitsCalculator.Expression);
        Assert.Equal(PiezoMotorTypeEnum.SlipStick, Assert.IsType<PiezoMotorConfiguration>(configuration.Motors[1]).PiezoType);
        Assert.IsType<MotorConfiguration>(configuration.Motors[2]);

        // Board 0 becomes board 4, and the motors on it follow, as the expected board indices 4,
        // 1, 4, 1 show; the added piezo motor sits on board 1.
        configuration.ChangeMotorBoardIndex(0, 4);
        eth.STALL_TH = 50;
        configuration.Motors.Add(new PiezoMotorConfiguration { Index = 4, PiezoType = PiezoMotorTypeEnum.DirectControl, MotorBoardIndex = 1 });
        var loaded = SaveAndLoad(configuration);

        Assert.Equal(new[] { typeof(EthV0MotorConfiguration), typeof(PiezoMotorConfiguration), typeof(MotorConfiguration), typeof(PiezoMotorConfiguration) }, loaded.Motors.Select(d => d.GetType()));
        Assert.Equal(new[] { 4, 1 }, loaded.MotorBoards.Select(d => d.Index));
        Assert.Equal(new[] { 4, 1, 4, 1 }, loaded.Motors.Select(d => d.MotorBoardIndex));
        Assert.Equal(50, ((EthV0MotorConfiguration)loaded.Motors[0]).STALL_TH);
        Assert.Equal(1000, loaded.Motors[0].NamedPositions.Single().Position);
        Assert.Equal(120, loaded.Motors[0].ForbiddenRanges.Single().To);
    }

    [Fact]
    public void MotorConfiguration_RepresentationalStateHasConfiguredValuesAndZeroSteps()
    {
        var eth = JsonConvert.DeserializeObject<HardwareConfiguration>(Data(ConfigurationFileNames.Motors)).Motors[0];

        var state = eth.GetRepresentationalState();

        Assert.Equal(new object[] { 1, "Crystal 1", 200000, 400.0, "deg" }, new object[] { state.Index, state.Title, state.MaximalPosition, state.Factor, state.UnitName });
        // At step 0 the position in units equals the affix, -10; the expression x*2 doubles it to
        // -20 super units.
        Assert.Equal(0, state.TargetPosition);
        Assert.Equal(-10, state.TargetPositionInUnits);
        Assert.Equal(-20, state.TargetPositionInSuperUnits);
        Assert.Equal("OUT", state.NamedPositions.Single().ShortName);
        // The state holds copies of the named positions, not the configuration's own objects.
        Assert.NotSame(eth.NamedPositions[0], state.NamedPositions[0]);
    }

    [Fact]
    public void SensingConfiguration_MotorNamesAreFilledButNeitherStoredNorReportedAsChange()
    {
        var configuration = JsonConvert.DeserializeObject<ConfigurationManager<SensingConfiguration>>(Data(ConfigurationFileNames.SensingConfig)).GetConfigurations()[1];
        var hash = configuration.CalculateHash();
        var changes = 0;
        configuration.GetMotorNameFunc = index => "Motor " + index;

        // The subscription is disposed right after UpdateMotorNames, so only changes raised by
        // that call are counted.
        using (configuration.Changed.Subscribe<SensingConfiguration>(d => changes++))
            configuration.UpdateMotorNames();

        Assert.Equal("Motor 5", configuration.PowerFeedbacks[0].MotorName);
        Assert.Equal(0, changes);
        // Filling in motor names changes neither the hash nor what DeepClone keeps, since the
        // clone's name is back to "".
        Assert.Equal(hash, configuration.CalculateHash());
        Assert.Equal("", configuration.DeepClone().PowerFeedbacks[0].MotorName);
    }

    [Fact]
    public void MalformedConfigurationFile_FailsToLoad()
    {
        Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<HardwareConfiguration>(Data("MotorsMalformed.json")));
        // A number given where the configuration list's items expect other content fails as well.
        Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<ConfigurationManager<SensingConfiguration>>("{\"Configurations\": [ { \"Meters\": 3 } ] }"));
    }

    [Fact]
    public void MotorOfAnUnrelatedType_IsRefused()
    {
        // The $type names a real type that is not a motor configuration, and deserialization
        // refuses it.
        var json = "{ \"Motors\": [ { \"$type\": \"Mint.Configuration.MotorBoardConfiguration, Mint\", \"Index\": 1 } ] }";

        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<HardwareConfiguration>(json));
    }

    class VersionedSettings : IHaveVersion
    {
        public string Version { get; set; }
        /// <summary>
        /// Each migration step appends its version here, which lets the tests see which steps ran
        /// and in what order.
        /// </summary>
        public List<string> Steps { get; } = new List<string>();
    }

    class StepMigrator : GenericConfigurationMigrator<VersionedSettings>.SingleVersionMigrator
    {
        private readonly Version version;
        public StepMigrator(string version) { this.version = new Version(version); }
        public override Version Version => version;
        public override void Migrate(VersionedSettings old) => old.Steps.Add(version.ToString());
    }

    class SettingsMigrator : GenericConfigurationMigrator<VersionedSettings>
    {
        /// <summary>
        /// The steps are listed out of version order; the expected results show they run sorted.
        /// </summary>
        public override List<SingleVersionMigrator> GetMigrators() => new List<SingleVersionMigrator> { new StepMigrator("2.1"), new StepMigrator("1.5.0.0"), new StepMigrator("2.0.1") };
    }

    [Theory]
    [InlineData(null, true, "1.5.0.0 2.0.1 2.1", "2.1")]
    [InlineData("1.9", true, "2.0.1 2.1", "2.1")]
    [InlineData("2.1", false, "", "2.1")]
    public void Migrator_RunsNewerStepsInVersionOrderAndStampsTheVersion(string version, bool migrated, string steps, string finalVersion)
    {
        var settings = new VersionedSettings { Version = version };

        var (changed, result) = new SettingsMigrator().Migrate(settings);

        Assert.Equal(migrated, changed);
        Assert.Same(settings, result);
        Assert.Equal(steps, string.Join(" ", result.Steps));
        Assert.Equal(finalVersion, result.Version);
    }
}
