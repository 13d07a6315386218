/*
 * Tracks one Windows update found in the update log: its title, id, reported download size,
 * download and install flags, and the bundled parts that make it up.
 */
using System.Collections.Generic;

namespace LLEAPSimulatorUpdateService {
	public class WinUpdateDownloads {

		public string Title { get; set; }
		public string UpdateId { get; set; }
		public int DownloadSize { get; set; }

		public bool Downloading { get; set; }
		public bool Downloaded { get; set; }
		public bool Installing { get; set; }
		public bool Installed { get; set; }

		public List<WinUpdateInstallation> Bundles { get; set; } = new List<WinUpdateInstallation>();
	}
}
