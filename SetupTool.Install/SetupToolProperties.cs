/*
 * Holds the fixed identifiers of the installed application: a static id, a product GUID and an
 * upgrade code, while the product name comes from the caller.
 */
using System;
using Fenrevel.Install.Msi;

namespace SetupTool.Install
{
    internal class SetupToolProperties : ApplicationProperties
    {
        #region MandatoryProperties

        public override string StaticId { get; } = "f157e95c-0462-49eb-976b";

        public override Guid ProductId { get; } = new Guid("cfb6e819-0929-400f-a23f-1da40e4cdfb7");
        
        public override Guid UpgradeCode { get; } = new Guid("41d61a12-6273-438c-90b5-cf8b3f560947");
        #endregion

        public SetupToolProperties(string productName) : base(productName)
        {
        }
    }
}
