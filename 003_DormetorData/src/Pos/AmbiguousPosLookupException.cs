/*
 * Sealed InvalidOperationException subtype carrying only a message, so handlers catching
 * InvalidOperationException also catch it.
 */
using System;

namespace Dormetor.Data.Pos;

public sealed class AmbiguousPosLookupException : InvalidOperationException
{
    public AmbiguousPosLookupException(string message)
        : base(message)
    {
    }
}
