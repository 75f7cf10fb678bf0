/*
 * Exception for a database that was deleted and recreated while an operation waited to run against
 * it.
 */
using System;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine.System
{
    public class DatabaseReincarnatedException : Exception
    {
        /// <summary>
        /// The parameterless form passes a fixed default message to the message constructor.
        /// </summary>
        public DatabaseReincarnatedException() : this("Database was deleted and recreated while waiting to execute operation against it.")
        {
        }

        public DatabaseReincarnatedException(string message) : base(message)
        {
        }

        public DatabaseReincarnatedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
