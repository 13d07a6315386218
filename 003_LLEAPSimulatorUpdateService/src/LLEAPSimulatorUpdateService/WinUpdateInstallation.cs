/*
 * Tracks one bundled part of an update, with the download job that fetches it and its download and
 * install flags.
 */
namespace LLEAPSimulatorUpdateService {
	public class WinUpdateInstallation {
		public string DownloadJob { get; set; }
		public string UpdateId { get; set; }
		
		public bool Downloading { get; set; }
		public bool Downloaded { get; set; }
		public bool DownloadSuccess { get; set; }

		public bool Installing { get; set; }
		public bool Installed { get; set; }
	}
}
