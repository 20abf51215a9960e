using System.Security;

namespace Mivatix.Exporting {
	/// <summary>
	/// Exception for exports.
	/// </summary>
	/// <seealso cref="Exception" />
	[Serializable]
	public sealed class ExportException : Exception {
		/// <summary>Initializes a new instance of the <see cref="ExportException" /> class.</summary>
		public ExportException() {
		}

		/// <summary>Initializes a new instance of the <see cref="ExportException" /> class.</summary>
		/// <param name="message">The message that describes the error.</param>
		public ExportException(string message)
			: base(message) {
		}

		/// <summary>Initializes a new instance of the <see cref="ExportException" /> class.</summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="inner">The exception that is the cause of the current exception. If the <paramref name="inner" /> parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
		public ExportException(string message, Exception inner)
			: base(message, inner) {
		}
	}
}
