// Stand-in (stubs/) for the maker's installer framework and Windows Installer, which these
// machines lack: it builds no MSI; the product's properties only name what it reports installed.
using System;

namespace Fenrevel.Install.Msi
{
    public class FenrevelMsiProperties
    {
        public FenrevelMsiProperties(string productName)
        {
            ProductName = productName;
        }

        /// <summary>The stand-in writes no MSI, so the output path goes unused.</summary>
        public FenrevelMsiProperties(string productName, string outputPath)
            : this(productName)
        {
        }

        public string ProductName { get; }
    }

    public abstract class ApplicationProperties
    {
        protected ApplicationProperties(string productName)
        {
            ProductName = productName;
        }

        public string ProductName { get; }

        public abstract string StaticId { get; }

        public abstract Guid ProductId { get; }

        public abstract Guid UpgradeCode { get; }
    }
}
