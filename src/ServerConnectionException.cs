/*
 * Raised when a server connection is lost, with the underlying failure kept as InnerException.
 */
using System;

namespace Keysight.PhysicsJson
{
    public class ServerConnectionException : Exception 
    {
        public ServerConnectionException(Exception ex)
            : base("A server connection exception occurred.", ex)
        {
        }
    }
}
