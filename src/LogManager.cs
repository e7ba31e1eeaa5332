using System;

namespace Torritix.DordeTor.Client.Logger
{
    /// <summary>
    /// Hands out loggers.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Gets the logger for a type.
        /// </summary>
        /// <param name="type">The type whose name each message carries.</param>
        /// <returns></returns>
        public static ILogger GetLogger(Type type)
        {
            return new ConsoleLogger(type);
        }
    }
}
