/*
 * A serializable exception type that adds no state or behavior of its own; each constructor only
 * forwards its arguments to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace AlraNix.Common.Exceptions;

[Serializable]
public class AlraNixFilterException : Exception
{
    public AlraNixFilterException() { }
    public AlraNixFilterException(string message) : base(message) { }
    public AlraNixFilterException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// Rebuilds an instance from serialized data when the exception is deserialized.
    /// </summary>
    protected AlraNixFilterException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
