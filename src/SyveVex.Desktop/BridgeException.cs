/*
 * Defines a sealed internal exception type carrying only a message, without any inner exception.
 */
using System;

namespace SyveVex.Desktop
{
    internal sealed class BridgeException : Exception
    {
        public BridgeException(string message) : base(message)
        {
        }
    }
}
