using Fenrevel.Wss.SetupTool.Features.Shared;
using Unity;

namespace Fenrevel.Wss.SetupTool;

/// <summary> All application logic that show occur after DI registrations are complete, including Container-managed singletons. </summary>
internal sealed class AppStart
{
    public static void Run(IUnityContainer container)
    {
        // Show the splash screen asap, as other services being created might take a while to start on some machines.
        // Resolved through IWindowService, so this is the container's one WindowService.
        IWindowService windowService = container.Resolve<IWindowService>();
        windowService.StartLaunchWindow();
    }
}
