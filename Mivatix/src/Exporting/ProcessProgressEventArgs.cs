namespace Mivatix.Exporting {
	/// <summary>
	/// Event arguments for showing progress throughout the conversion process.
	/// </summary>
	public sealed class ProcessProgressEventArgs : EventArgs {
		public ProcessProgressEventArgs(int currentValue, string message = "") {
			// Zero is accepted. The check runs only at construction, not in the CurrentValue
			// setter.
			if (currentValue < 0) {
				throw new ArgumentException("Parameter cannot be less than zero.", nameof(currentValue));
			}
			CurrentValue = currentValue;
			Message = message;
		}

		/// <summary>
		/// The current value of the progress.
		/// </summary>
		public int CurrentValue { get; set; }

		/// <summary>
		/// A message from the conversion process that can be sent.
		/// </summary>
		public string Message { get; set; }
	}
}
