/*
 * Entry point that wires up the installer before anything is shown. It creates the App, the MSI
 * properties and an assembly-based ResourceManager, then chains the requirements, the licence
 * agreement and a ProgramData folder into one builder that ends in RunInstall.
 */
using System.Collections.Generic;
using System.Windows;
using Fenrevel.Install.Msi;
using Fenrevel.Install.UserInterface;
using SetupTool.Install.Properties;

namespace SetupTool.Install
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        [System.STAThreadAttribute()]
        public static void Main()
        {
            App app = new App();
            // The product name from these MSI properties also names the SetupToolProperties given
            // to RunInstall, so both describe one product.
            var msiProperties = new SetupToolMsiProperties();
            var resourceManager = new ResourceManager(app.GetType().Assembly, typeof(App).Namespace);
            app.InitializeComponent();
            ApplicationInstaller.CreateInstallerForApplication(app)
                .WithInstallationRequirements(new ApplicationRequirements(OSVersion.Windows10,
                    DotNetFrameworkVersion.Full472)
                {
                    CustomRequirements = new List<RequirementViewModel>
                    {
                        new Python27Requirement(resourceManager, resourceManager.SaveFile("get_pip.py", SetupTool.Install.Properties.Resources.get_pip)),
                        new DriverRequirement(resourceManager)
                    }
                })
                .RequireEula(SetupTool.Install.Properties.Resources.SetupToolEula)
                .CreateProgramDataDirectory(@"Fenrevel\WSS Setup Tool")
                .RunInstall(new SetupToolProperties(msiProperties.ProductName), msiProperties);
        }
    }
}
