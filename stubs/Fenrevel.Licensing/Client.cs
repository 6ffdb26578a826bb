// Stand-in (stubs/) for the client of the maker's licence server, which these machines can't
// reach: it refuses every request, so no licence is ever handed out.
using System;

namespace Fenrevel.Licensing
{
    public enum LicensedProducts
    {
        Signalink
    }

    public sealed class Client : IDisposable
    {
        private readonly LicensedProducts _product;

        public Client(LicensedProducts product)
        {
            _product = product;
        }

        /// <summary>Asks the server to bind the product code (a bridge address) to a licence.</summary>
        public BindResult ProductCodeBind(string productCode)
        {
            return new BindResult
            {
                IsSuccess = false,
                ErrorMessage = $"The licence server refused to register {_product} for {productCode}.",
            };
        }

        public void Dispose()
        {
        }
    }

    public sealed class BindResult
    {
        public bool IsSuccess { get; set; }

        /// <summary>The licence file, base64 encoded, when IsSuccess.</summary>
        public string Data { get; set; }

        public string ErrorMessage { get; set; }
    }
}
