using System;
using System.Diagnostics;

namespace Mivatix.Exporting;

/// <summary>
/// Provides data for the completion of a process.
/// </summary>
public sealed class ProcessCompleteEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProcessCompleteEventArgs"/> class.
    /// </summary>
    /// <param name="timer">The timer that measured the process.</param>
    /// <param name="message">The completion message.</param>
    public ProcessCompleteEventArgs(Stopwatch timer, string message = "")
    {
        // The stopwatch is stored, not copied. The exporters stop it before raising completion, so
        // Elapsed holds the final duration.
        Timer = timer;
        // Message defaults to an empty string rather than null.
        Message = message;
    }

    /// <summary>
    /// Gets or sets the timer that measured the process.
    /// </summary>
    public Stopwatch Timer { get; set; }

    /// <summary>
    /// Gets or sets the completion message.
    /// </summary>
    public string Message { get; set; }
}
