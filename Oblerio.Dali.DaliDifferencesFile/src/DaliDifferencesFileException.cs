/*
 * An exception for this library, which code outside the class hierarchy can create only by
 * wrapping an inner cause.
 */
using System;

namespace Oblerio.Dali.DaliDifferencesFile
{
    public class DaliDifferencesFileException : Exception
    {
        /// <summary>
        /// Only derived classes can build it from a message alone.
        /// </summary>
        protected DaliDifferencesFileException(string message)
            : base(message)
        {
        }

        public DaliDifferencesFileException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
