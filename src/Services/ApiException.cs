using System;

namespace PosDesk.Services
{
    /// <summary>
    /// An error reported by the backend; its message is shown to the cashier.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }

    /// <summary>
    /// ApiException for a transport-level failure (the backend isn't reachable), as opposed to a
    /// business error. Stays an ApiException so generic catches still work.
    /// </summary>
    public sealed class NetworkException : ApiException
    {
        public NetworkException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when the active connection's server offers no store orders (the online store isn't
    /// deployed there).
    /// </summary>
    public sealed class StoreOrdersUnavailableException : Exception
    {
        /// <summary>
        /// Not an ApiException, so generic ApiException catches do not swallow it.
        /// </summary>
        public StoreOrdersUnavailableException(string message) : base(message) { }
    }
}
