namespace Mivatix.DESC.Client.Services;

/// <summary>Whether an upload is being sent, and a way to react to an attempt to close that would interrupt it.</summary>
public sealed class UploadActivity
{
    /// <summary>True while files are being transferred; closing the window then interrupts the upload.</summary>
    public bool IsBusy { get; set; }

    /// <summary>Raised instead of closing when the user tries to close the window during an upload.</summary>
    public event EventHandler? CloseBlocked;

    /// <summary>
    /// With no subscriber, the notification does nothing.
    /// </summary>
    public void NotifyCloseBlocked() => CloseBlocked?.Invoke(this, EventArgs.Empty);
}
