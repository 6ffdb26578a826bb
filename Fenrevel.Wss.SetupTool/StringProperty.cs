namespace Fenrevel.Wss.SetupTool;

public sealed class StringProperty : Property
{
    /// <summary>
    /// Starts null until the first Value or SetValueInternal assignment.
    /// </summary>
    private string _value = null!;
    private bool _isMultiline;

    public StringProperty(string name)
        : base(name)
    {
    }

    public StringProperty(string name, bool editable)
        : base(name)
    {
        IsReadOnly = !editable;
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
            if (OnValueChanging(oldValue, value))
            {
                // Cancelled changes leave the field and change notification untouched, and
                // ValueChanged is not raised.
                return;  // The user cancelled the change.
            }

            // Stored only after the veto check, so ValueChanged always follows a real change of
            // the field.
            _ = SetProperty(ref _value, value);
            OnValueChanged(oldValue, value);
        }
    }

    public bool IsMultiline
    {
        get => _isMultiline;
        set => SetProperty(ref _isMultiline, value);
    }

    /// <summary> Sets <see cref="Value"/> without raising events. </summary>
    /// <remarks> This is an optimization for Expanders reading the device-supplied value and setting the Property. </remarks>
    public void SetValueInternal(string value)
    {
        // Raises only PropertyChanged, never ValueChanging or ValueChanged, so device reads cannot
        // be cancelled.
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
