namespace Mivatix.Exporting {
	/// <summary>
	/// An export that reports its progress and completion.
	/// </summary>
	public interface IExportable {
		/// <summary>
		/// Event raised to report progress values.
		/// </summary>
		event EventHandler<ProcessProgressEventArgs>? ProgressUpdated;

		/// <summary>
		/// Raised after the process has completed.
		/// </summary>
		event EventHandler<ProcessCompleteEventArgs>? Completed;
	}
}
