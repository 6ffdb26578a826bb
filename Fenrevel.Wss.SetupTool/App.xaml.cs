#region Using Directives

using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Markup;
using Fenrevel.SignaLink;
using Fenrevel.Wss.SetupTool.Features.Shared;
using Fenrevel.Wss.SetupTool.ViewModels;
using Unity;
using Unity.Lifetime;

#endregion

namespace Fenrevel.Wss.SetupTool;

#pragma warning disable CA1515  // Consider making public types internal -- WPF conventions call for classes to be public.
/// <summary> Interaction logic for App.xaml. </summary>
internal sealed partial class App : IComponentConnector
{
    /// <summary>
    /// WPF requires an STA thread for the UI.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Unity doesn't support constructor injection in XAML-instantiated types. See comments in this method for explanation.
        // This method is run first for the application, before even the App.xaml.cs instance constructor is run.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.Name)));

#region DI Registration

        // Every service is registered as a container singleton, so all resolutions share one
        // instance.
        IUnityContainer container = new UnityContainer();

        _ = container.RegisterType<MainViewModel>(new ContainerControlledLifetimeManager());

        _ = container.RegisterType<Fenrevel.SignaLink.IApplicationFilesystem, SetupToolFilesystem>(new ContainerControlledLifetimeManager());
        _ = container.RegisterType<ILogger, EventLogger>(new ContainerControlledLifetimeManager());

        _ = container.RegisterType<PythonCommunicator>(new ContainerControlledLifetimeManager());
        _ = container.RegisterType<IWindowService, WindowService>(new ContainerControlledLifetimeManager());

#endregion

        // Startup runs inside the dispatcher loop, so the registrations above are complete before
        // any window is resolved.
        App app = new();
        app.Startup += (_, _) => AppStart.Run(container);
        app.Exit += (sender, eventArgs) =>
        {
        };
        // Called here because Main replaces the generated entry point, which would otherwise call
        // it.
        app.InitializeComponent();  // This seems to screw up CallerFilePath attributes used in test project, so it's been relocated here.
        app.Run();
    }
}
