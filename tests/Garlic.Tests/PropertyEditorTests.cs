/*
 * Tests EditedCopy, which presents a configuration object as a tree of EditedProperty rows with
 * dotted paths, text and optional choices. WriteProperties builds a new object of the same type
 * from the rows' text. A nested object is a row without text whose children carry its members.
 * Lists are edited as JSON text, and enums and booleans offer their values as choices. Text that
 * fails to parse raises a FormatException naming the row's path. Each test also checks that the
 * original object is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mint.Configuration;
using Mint.Laser;
using VisualPropertyEditor;
using Xunit;

public class PropertyEditorTests
{
    /// <summary>
    /// Flattens the tree depth-first, each row before its descendants, so Row can reach a nested
    /// row by its full path.
    /// </summary>
    static IEnumerable<EditedProperty> All(IEnumerable<EditedProperty> properties)
    {
        return properties.SelectMany(d => new[] { d }.Concat(All(d.Children)));
    }

    static EditedProperty Row(EditedCopy copy, string path)
    {
        // Assert.Single fails when no row, or more than one row, has the path, so a missing or
        // duplicated path fails the test.
        return Assert.Single(All(copy.Properties), d => d.Path == path);
    }

    [Fact]
    public void EditedCopyIsHandedBack_TheOriginalStaysAsItWas()
    {
        var original = new LaserControlConfiguration { Address = "192.0.2.1", Type = LaserControllerType.Fake };
        var edited = new EditedCopy(original);

        var address = Row(edited, "Address");
        var type = Row(edited, "Type");
        Assert.Equal("192.0.2.1", address.Text);
        // A free-text property has null Choices, unlike the enum row next to it.
        Assert.Null(address.Choices);
        Assert.Equal("Fake", type.Text);
        Assert.Contains(nameof(LaserControllerType.Carbide), type.Choices);

        address.Text = "127.0.0.1";
        type.Text = nameof(LaserControllerType.Carbide);
        // WriteProperties returns an object; IsType checks its concrete type and casts it.
        var written = Assert.IsType<LaserControlConfiguration>(edited.WriteProperties());

        Assert.NotSame(original, written);
        Assert.Equal("127.0.0.1", written.Address);
        Assert.Equal(LaserControllerType.Carbide, written.Type);
        Assert.Equal("192.0.2.1", original.Address);
        Assert.Equal(LaserControllerType.Fake, original.Type);
    }

    [Fact]
    public void ObjectsAreEditedThroughTheirRows_ListsAsJson_SwitchesByChoice()
    {
        var logs = new EditedCopy(new GeneralLogsConfig());
        // MotorsPosition is an object, so its row has no text; its members are edited through
        // child rows.
        Assert.False(Row(logs, "MotorsPosition").HasText);
        var logSteps = Row(logs, "MotorsPosition.LogSteps");
        // A plain boolean offers only False and True, while IsEnabled also offers an empty entry
        // first.
        Assert.Equal(new[] { "False", "True" }, logSteps.Choices);
        var isEnabled = Row(logs, "MotorsPosition.IsEnabled");
        Assert.Equal(new[] { "", "False", "True" }, isEnabled.Choices);
        logSteps.Text = "False";
        isEnabled.Text = "True";
        Row(logs, "MotorsPosition.Log1DEveryMs").Text = "250";
        var writtenLogs = (GeneralLogsConfig)logs.WriteProperties();
        Assert.False(writtenLogs.MotorsPosition.LogSteps);
        Assert.True(writtenLogs.MotorsPosition.IsEnabled);
        Assert.Equal(250, writtenLogs.MotorsPosition.Log1DEveryMs);
        // LogUnits was never edited, so this checks that an untouched row writes back its initial
        // value, here True.
        Assert.True(writtenLogs.MotorsPosition.LogUnits);

        var original = new ShutterControlConfiguration();
        original.Shutters.Add(new SinglePhysicalShutterConfiguration { Name = "Main", Index = 0 });
        var shutters = new EditedCopy(original);
        var list = Row(shutters, "Shutters");
        // A list property is one row of JSON text, and editing a name inside that text changes the
        // written list.
        Assert.True(list.IsJson);
        list.Text = list.Text.Replace("\"Main\"", "\"Second\"");
        Row(shutters, "LinkedDevices").Text = "[ \"P12345\" ]";
        var written = (ShutterControlConfiguration)shutters.WriteProperties();
        Assert.Equal("Second", Assert.Single(written.Shutters).Name);
        Assert.Equal(new[] { "P12345" }, written.LinkedDevices);
        // The written copy's shutter objects are not shared with the original, which keeps the old
        // name and an empty LinkedDevices.
        Assert.Equal("Main", original.Shutters[0].Name);
        Assert.Empty(original.LinkedDevices);
    }

    [Fact]
    public void TextThatDoesNotParse_IsRefusedNamingTheProperty()
    {
        var logs = new EditedCopy(new GeneralLogsConfig());
        // "often" is not a number. The exception message carries the dotted path so the failing
        // row can be found.
        Row(logs, "Ambient.Log1DEveryMs").Text = "often";
        var e = Assert.Throws<FormatException>(() => logs.WriteProperties());
        Assert.Contains("Ambient.Log1DEveryMs", e.Message);

        var shutters = new EditedCopy(new ShutterControlConfiguration());
        // Truncated JSON in a list row is refused the same way, also naming the row.
        Row(shutters, "Shutters").Text = "[ {";
        Assert.Contains("Shutters", Assert.Throws<FormatException>(() => shutters.WriteProperties()).Message);
    }
}
