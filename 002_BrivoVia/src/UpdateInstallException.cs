/*
 * Exception for a failed update install, carrying an UpdateInstallFailure reason beside its
 * message.
 */
using System;

namespace BrivoVia;

internal sealed class UpdateInstallException : Exception
{
    public UpdateInstallException(UpdateInstallFailure reason, string message) : base(message)
    {
        Reason = reason;
    }

    public UpdateInstallFailure Reason { get; }
}
