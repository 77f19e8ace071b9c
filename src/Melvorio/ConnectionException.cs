/*
 * Custom exception that carries a message and, optionally, the exception that caused it.
 */
using System;

namespace Melvorio
{
    public class ConnectionException : Exception
    {
        /// <summary>
        /// err becomes InnerException, so the original failure stays visible to handlers.
        /// </summary>
        public ConnectionException(string msg, Exception err) : base(msg, err)
        {
        }

        public ConnectionException(string msg) : base(msg)
        {
        }
    }
}
