using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fenrevel.Wss.SetupTool.Controls;

/// <summary>
/// Interaction logic for LoadingSpinner.xaml.
/// </summary>
[SuppressMessage("Naming", "CA1711:Identifiers should not have incorrect suffix")]
public partial class LoadingSpinner : UserControl
{
    /// <summary>
    /// Registered as attached although it is read through instance wrappers; defaults to 1.
    /// </summary>
    public static readonly DependencyProperty ScaleProperty =
        DependencyProperty.RegisterAttached(
            "Scale",
            typeof(float),
            typeof(LoadingSpinner),
            new UIPropertyMetadata(1f));

    /// <summary>
    /// A WPF brush, so it can be bound and used as a fill. Defaults to white.
    /// </summary>
    public static readonly DependencyProperty SpinColorProperty =
        DependencyProperty.RegisterAttached(
            "SpinColor",
            typeof(Brush),
            typeof(LoadingSpinner),
            new UIPropertyMetadata(Brushes.White));

    public LoadingSpinner()
    {
        InitializeComponent();
    }

    /// <summary>Change the scale factor of animation. Will only change size, not the content inside.</summary>
    public float Scale
    {
        get => (float)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    /// <summary>Change the colour of the animation.</summary>
    public Brush SpinColor
    {
        get => (Brush)GetValue(SpinColorProperty);
        set => SetValue(SpinColorProperty, value);
    }
}
