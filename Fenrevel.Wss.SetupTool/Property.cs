/*
 * Base for bindable settings with a name, read-only and validity flags, and a change protocol.
 * Subclass setters call OnValueChanging first and abandon the change if it returns true. They call
 * OnValueChanged only after the value is stored.
 */
using System;
using Fenrevel.Wpf;

namespace Fenrevel.Wss.SetupTool;

public abstract class Property(string name) : BindableBase
{
    private string _name = name;
    private bool _isReadOnly;
    /// <summary>
    /// A setting counts as valid until something marks it otherwise.
    /// </summary>
    private bool _isValid = true;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public bool IsValid
    {
        get => _isValid;
        set => SetProperty(ref _isValid, value);
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetProperty(ref _isReadOnly, value);
    }

    protected bool OnValueChanging(object? oldValue, object? newValue)
    {
        // One args object is shared by every ValueChanging subscriber in the invocation, so each
        // handler sees Cancel as set by the ones before it.
        PropertyValueChangedEventArgs args = new() { OldValue = oldValue, NewValue = newValue };
        ValueChanging?.Invoke(this, args);
        return args.Cancel;  // This is necessary for popup editing in the DataGrid to not update the underlying value.
    }

    protected void OnValueChanged(object? oldValue, object? newValue)
    {
        ValueChanged?.Invoke(this, new PropertyValueChangedEventArgs { OldValue = oldValue, NewValue = newValue });
    }

    public event EventHandler<PropertyValueChangedEventArgs>? ValueChanging;

    public event EventHandler<PropertyValueChangedEventArgs>? ValueChanged;
}

public sealed class PropertyValueChangedEventArgs : EventArgs
{
    private bool _cancel;

    public bool Cancel
    {
        get => _cancel;
        // If handler A sets true and handler B then sets false, Cancel stays true.
        set => _cancel |= value;  // This allows canceling from any event handler.
    }

    public object? OldValue { get; set; }

    public object? NewValue { get; set; }
}
