/*
 * Checks the value rules of the setup tool's properties. ValueChanging handlers can veto a new
 * value, ValueChanged reports only real changes, and SetValueInternal writes past both events.
 */
using System.Collections.Generic;
using Fenrevel.Wss.SetupTool;
using Xunit;

namespace Fenrevel.Wss.Tests;

public class PropertyTests
{
    [Fact]
    public void AVetoedValueIsNotStoredAndOnlyARealChangeIsReported()
    {
        var name = new StringProperty("Device Name");
        var changes = new List<(object, object)>();
        name.ValueChanged += (_, e) => changes.Add((e.OldValue, e.NewValue));
        name.ValueChanging += (_, e) => e.Cancel = (string)e.NewValue == "vetoed";
        // This later handler clears Cancel again, yet "vetoed" is still refused, so a Cancel set
        // by any handler holds.
        name.ValueChanging += (_, e) => e.Cancel = false;

        name.Value = "Lobby";
        name.Value = "Lobby";
        name.Value = "vetoed";
        name.SetValueInternal("Read back");

        Assert.Equal("Read back", name.Value);
        Assert.Equal(new[] { ((object)null, (object)"Lobby") }, changes);
    }

    [Fact]
    public void AnEmptyAddressBecomesAllZerosBeforeTheHandlersSeeIt()
    {
        var address = new MacAddressProperty("WR1 Address");
        var seen = new List<object>();
        address.ValueChanging += (_, e) => seen.Add(e.NewValue);

        address.Value = "";
        Assert.Equal("00.00.00", address.Value);

        address.ValueChanging += (_, e) => e.Cancel = true;
        address.Value = "12.34.56";
        // SetValueInternal skips the handlers and the empty-to-zeros mapping, so "" is stored as
        // given.
        address.SetValueInternal("");

        Assert.Equal("", address.Value);
        Assert.Equal(new object[] { "00.00.00", "12.34.56" }, seen);
    }
}
