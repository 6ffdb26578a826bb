namespace Fenrevel.Wss.SetupTool;

/// <summary> One choice of an <see cref="EnumProperty"/>: its value and the text shown for it. </summary>
public sealed class EnumPropertyOption(object value, string displayValue)
{
    public object Value { get; } = value;

    public string DisplayValue { get; } = displayValue;
}
