/*
 * Exception type that adds no members, carrying no message or data of its own.
 */
namespace NorviTo.Droid.Exceptions
{
    using System;

    public class LocationServicesUnavailableException : Exception
    {
    }
}
