/*
 * Defines exceptions for this namespace: a base type with a message and an optional inner
 * exception, a subtype that prefixes messages with "Inconsistent data: ", and a subtype for
 * project loading that keeps messages unchanged. Catching the base type also catches both
 * subtypes.
 */
using System;

namespace Oblerio.Dali.Access
{
    public class WdcAccessException : Exception
    {
        public WdcAccessException(string message)
            : base(message)
        {
        }
        public WdcAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    public class WdcAccessMergerDataException : WdcAccessException
    {
        public WdcAccessMergerDataException(string message)
            : base("Inconsistent data: " + message)
        {
        }
        public WdcAccessMergerDataException(string message, Exception innerException)
            : base("Inconsistent data: " + message, innerException)
        {
        }
        /// <summary>
        /// The string is formatted first and then passed to the single-string constructor, which
        /// adds the prefix. For example, ("bad id {0}", 5) gives "Inconsistent data: bad id 5".
        /// </summary>
        public WdcAccessMergerDataException(string message, params object[] args)
            : this(string.Format(message, args))
        {
        }
        /// <summary>
        /// Formats the message in the same way and keeps the inner exception.
        /// </summary>
        public WdcAccessMergerDataException(string message, Exception innerException, params object[] args)
            : this(string.Format(message, args), innerException)
        {
        }
    }
    public class WdcAccessLoadProjectException : WdcAccessException
    {
        public WdcAccessLoadProjectException(string message)
            : base(message)
        {
        }
        public WdcAccessLoadProjectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
