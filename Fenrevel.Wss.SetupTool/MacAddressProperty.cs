namespace Fenrevel.Wss.SetupTool;

public sealed class MacAddressProperty : Property
{
    private string _value = null!;

    public MacAddressProperty(string name)
        : base(name)
    {
    }

    public string Value
    {
        get => _value;
        set
        {
            if (value == _value)
            {
                return;
            }

            string oldValue = _value;

            // Null or empty input is replaced by "00.00.00" before handlers see it, so Value never
            // becomes empty through this setter.
            if (string.IsNullOrEmpty(value))
            {
                value = "00.00.00";
            }

            if (OnValueChanging(oldValue, value))
            {
                // On cancel nothing is stored and ValueChanged is not raised.
                return;  // The user cancelled the change.
            }

            _ = SetProperty(ref _value, value);
            OnValueChanged(oldValue, value);
        }
    }

    /// <summary> Sets <see cref="Value"/> without raising events. </summary>
    /// <remarks> This is an optimization for Expanders reading the device-supplied value and setting the Property. </remarks>
    public void SetValueInternal(string value)
    {
        // Unlike the Value setter, this bypasses the empty-value default and all veto events.
        if (value != _value)
        {
            _ = SetProperty(ref _value, value);
        }
    }

    public override string ToString()
    {
        return Name + ":" + Value;
    }
}
