namespace Mivatix.Exporting {
	/// <summary>
	/// Abstract class responsible for collection of raw data sets that are used
	/// for any dynamic report output.
	/// </summary>
	public abstract class ExportBase : IExportable, IDisposable {
	#region Abstracts

	/// <summary>
	/// Event raised to report progress values.
	/// </summary>
	public event EventHandler<ProcessProgressEventArgs>? ProgressUpdated;

	/// <summary>
	/// Raised after the process has completed.
	/// </summary>
	public event EventHandler<ProcessCompleteEventArgs>? Completed;

	/// <summary>
	/// Handles the <see cref="ProgressUpdated"/> event.
	/// </summary>
	/// <param name="e">Arguments indicating the value changed.</param>
	protected virtual void OnProgressUpdated(ProcessProgressEventArgs e) {
		ProgressUpdated?.Invoke(this, e);
	}

	protected virtual void OnComplete(ProcessCompleteEventArgs e) {
		Completed?.Invoke(this, e);
	}
	#endregion
	#region Dispose

	private bool disposedValue = false;

	/// <summary>
	/// Disposes the object.
	/// </summary>
	/// <param name="disposing">Indicates the object is disposing.</param>
	protected virtual void Dispose(bool disposing) {
		if (!disposedValue) {
			// Clearing the events drops subscriber references, so a disposed export no longer
			// keeps handlers alive, and later raises do nothing.
			ProgressUpdated = null;
			Completed = null;

			// This flag makes cleanup run once, so repeated Dispose calls are no-ops.
			disposedValue = true;
		}
	}

	/// <inheritdoc/>
	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	#endregion
}
}
