/*
 * Exception raised when the configuration file is missing, unreadable or malformed, optionally
 * wrapping the cause.
 */
using System;

namespace TelneRio.Utils
{
    class ConfigurationException : System.Exception
    {
        public ConfigurationException() : base() { }
        public ConfigurationException(string message) : base(message) { }
        public ConfigurationException(string message, System.Exception inner) : base(message, inner) { }
    }
}
