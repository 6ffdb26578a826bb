/*
 * Wraps a choice among fixed options as a bindable setting. The selection goes through cancellable
 * ValueChanging and then ValueChanged events. A cancelled change is rolled back later on the UI
 * dispatcher. The generic subclass builds its options from an enum's values or takes a supplied
 * list, and maps typed values to options.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Fenrevel.Wss.SetupTool;

public abstract class EnumProperty : Property
{
    private EnumPropertyOption _selectedOption = null!;
    private bool _isEnabled;

    protected EnumProperty(string name)
        : base(name)
    {
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    public ObservableCollection<EnumPropertyOption> Options { get; protected set; } = new();

    public EnumPropertyOption SelectedOption
    {
        get => _selectedOption;
        // The new option must not be null, because value.Value is read. On the first assignment
        // from a constructor the old option is null, so null is passed as the old value.
        set
        {
            if (value == _selectedOption)
            {
                return;
            }

            EnumPropertyOption oldSelectedOption = _selectedOption;
            // The field is assigned before the handlers are asked, so while a cancel is pending it
            // still holds the rejected option.
            _selectedOption = value;

            if (OnValueChanging(oldSelectedOption?.Value, value.Value))
            {
                if (Application.Current.Dispatcher != null)
                {
                    // At ContextIdle priority the rollback runs after the binding that caused the
                    // change has finished, so a bound selector shows the old option again.
                    _ = Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        _selectedOption = oldSelectedOption!;
                        RaisePropertyChanged(nameof(SelectedOption));
                    }, DispatcherPriority.ContextIdle);
                }

                return;
            }

            RaisePropertyChanged(nameof(SelectedOption));
            OnValueChanged(oldSelectedOption?.Value, value.Value);
        }
    }

    /// <summary> Sets <see cref="SelectedOption"/> without raising events. </summary>
    /// <remarks> This is an optimization for Expanders reading the device-supplied value and setting the Property. </remarks>
    public void SetValueInternal(object selected)
    {
        // A match on either the raw value or the display text counts. If nothing matches, the
        // selection is left as it is.
        EnumPropertyOption? selectedOption = Options.FirstOrDefault(o => o.Value.Equals(selected) || o.DisplayValue.Equals(selected));
        if (selectedOption != null && _selectedOption != selectedOption)
        {
            // This path bypasses ValueChanging and ValueChanged, so no handler can cancel it or
            // react to it.
            _ = SetProperty(ref _selectedOption, selectedOption, nameof(SelectedOption));
        }

        if (Application.Current.Dispatcher != null)
        {
            // The deferred notification is posted even when nothing matched or the option was
            // unchanged.
            _ = Application.Current.Dispatcher.BeginInvoke(() =>
            {
                RaisePropertyChanged(nameof(SelectedOption));
            }, DispatcherPriority.ContextIdle);
        }
    }
}

public sealed class EnumProperty<T> : EnumProperty
    where T : Enum
{
    public EnumProperty(string name, Func<T, string> enumToString)
        : base(name)
    {
        // Options follow the order of Enum.GetValues, which sorts by underlying value. For an enum
        // {B = 1, A = 0} the options are A then B, and A is selected first. An enum with no
        // members makes First throw.
        foreach (T enumValue in Enum.GetValues(typeof(T)))
        {
            Options.Add(new EnumPropertyOption(enumValue, enumToString(enumValue)));
        }

        SelectedOption = Options.First();
    }

    public EnumProperty(string name, ObservableCollection<EnumPropertyOption> options)
        : base(name)
    {
        Options = options;

        SelectedOption = Options.First();
    }

    public T Value
    {
        get => (T)SelectedOption.Value;
        set
        {
            if (!((T)SelectedOption.Value).Equals(value))
            {
                // This throws InvalidOperationException if no option holds the value, which can
                // happen with a supplied option list.
                SelectedOption = Options.First(o => ((T)o.Value).Equals(value));
            }
        }
    }
}
