/*
 * Wraps data-store save, load and delete failures, keeping the underlying error as the inner
 * exception.
 */
using System;

namespace XWinUI.Services;

public sealed class DataStoreException : Exception
{
    public DataStoreException(string message) : base(message)
    {
    }

    public DataStoreException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
