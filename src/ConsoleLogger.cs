using System;

namespace Torritix.DordeTor.Client.Logger
{
    /// <summary>
    /// Writes each message to the console with its time, level and the name of its type.
    /// </summary>
    internal class ConsoleLogger : ILogger
    {
        private readonly string _typeName;

        public ConsoleLogger(Type type)
        {
            _typeName = type.Name;
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_typeName} - {message}");
        }
    }
}
