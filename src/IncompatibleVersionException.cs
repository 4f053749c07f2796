/*
 * Thrown when an app's SDK version is not one this Desktop can inspect; its message tells which
 * SDK version to instrument the app with.
 */
using System;

public class IncompatibleVersionException : Exception
{
    public IncompatibleVersionException(string message) : base(message)
    {
    }
}
