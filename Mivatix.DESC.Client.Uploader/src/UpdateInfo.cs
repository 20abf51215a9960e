/*
 * Holds the result of an update check: the current and latest versions, notes, a mandatory flag, a
 * download URL, and the required and running .NET versions, plus a derived check of whether the
 * running runtime meets the requirement.
 */
#pragma warning disable CS0108, CS1591, CS8669
namespace Mivatix.DESC.Client {
	#nullable enable
	public sealed record UpdateInfo
	{
		public UpdateInfo(System.Version CurrentVersion, System.Version LatestVersion, string? Notes, bool IsMandatory, string? DownloadUrl, System.Version? RequiredDotNet, System.Version? RunningDotNet)
		{
			
			this.CurrentVersion = CurrentVersion;
			
			this.LatestVersion = LatestVersion;
			
			this.Notes = Notes;
			
			this.IsMandatory = IsMandatory;
			
			this.DownloadUrl = DownloadUrl;
			
			this.RequiredDotNet = RequiredDotNet;
			
			this.RunningDotNet = RunningDotNet;
		}
		
		public System.Version CurrentVersion { get; init; }
		
		public System.Version LatestVersion { get; init; }
		
		public string? Notes { get; init; }
		
		public bool IsMandatory { get; init; }
		
		public string? DownloadUrl { get; init; }
		
		public System.Version? RequiredDotNet { get; init; }
		
		public System.Version? RunningDotNet { get; init; }
		
		public bool IsDotNetSufficient
		{
			
			// No requirement always passes. Otherwise the comparison goes component by component,
			// so running 6.0.25 against required 8.0 fails. A null running version fails, and
			// running 8.0 fails against required 8.0.0 because an unset build number sorts lower.
			get => (RequiredDotNet is null) || RunningDotNet >= RequiredDotNet;
			
			
		}
		
		/// <summary>
		/// Returns the values in the constructor's parameter order, so positional deconstruction
		/// lines up with construction.
		/// </summary>
		public void Deconstruct(out System.Version CurrentVersion, out System.Version LatestVersion, out string? Notes, out bool IsMandatory, out string? DownloadUrl, out System.Version? RequiredDotNet, out System.Version? RunningDotNet)
		{
			CurrentVersion = this.CurrentVersion;
			LatestVersion = this.LatestVersion;
			Notes = this.Notes;
			IsMandatory = this.IsMandatory;
			DownloadUrl = this.DownloadUrl;
			RequiredDotNet = this.RequiredDotNet;
			RunningDotNet = this.RunningDotNet;
		}
	}
}
#pragma warning restore CS0108, CS1591, CS8669
