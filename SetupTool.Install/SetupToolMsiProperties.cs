/*
 * Supplies a fixed product name to the base MSI properties, with or without an output path.
 */
using Fenrevel.Install.Msi;

namespace SetupTool.Install
{
    internal class SetupToolMsiProperties : FenrevelMsiProperties
    {
        public SetupToolMsiProperties() : base("Northwind WSS Setup Tool")
        {
        }

        public SetupToolMsiProperties(string outputPath) : base("Northwind WSS Setup Tool", outputPath)
        {
        }
    }
}
