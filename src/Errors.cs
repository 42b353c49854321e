/*
 * Declares an exception type whose constructors forward directly to the matching Exception
 * constructors.
 */
using System;
namespace common_agent
{
    public class Errors : Exception
    {
        public Errors()
            : base() { }

        public Errors(string message)
            : base(message) { }
        /// <summary>
        /// Keeps the causing exception available through InnerException.
        /// </summary>
        public Errors(string message, Exception inner)
            : base(message, inner) { }
    }
}
