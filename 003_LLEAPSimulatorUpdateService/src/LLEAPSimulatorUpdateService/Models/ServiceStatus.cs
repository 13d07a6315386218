/*
 * Defines the objects of a status report: the overall service state with its module list and
 * servicing state, summaries of available and running Windows updates, platform version data, and
 * the update items and install results. AvailableWindowsUpdatesSummary condenses a WindowsUpdates
 * list into a count and a total size. Nested objects and lists start initialised, so a new report
 * carries empty summaries and lists rather than nulls.
 */
using System;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace LLEAPSimulatorUpdateService.Models {
	public class ServiceStatus {
		public string status { get; set; }
		public bool write_filter { get; set; }
		public string simulator_name { get; set; }
		public string simulator_serial { get; set; }
		public string software_environment_version { get; set; }
		public PowerStatusEnum is_connected_to_power { get; set; }
		public string simulation_master { get; set; }
		public string last_win_update { get; set; }
		public string last_win_update_search { get; set; }
		public IEnumerable<ModuleStatusModel> modules{ get; set;}

		public ServicingStatus servicing_status { get; set; }

		public ServiceStatus() {
			// Starts as Unknown until a power state is set.
			this.is_connected_to_power = PowerStatusEnum.Unknown;
		}
	}


	public class PlatformInfo {

		public PlatformVersion OSVersion { get; set; }
		public string Image { get; set; }
	}

	public class PlatformVersion {
		public int Major { get; set; }
		public int Minor { get; set; }
		public int Build { get; set; }
		public int Revision { get; set; }

		public int MajorRevision { get; set; }
		public int MinorRevision { get; set; }
	}

	public class ServicingStatus {
		public bool windows_update_running { get; set; }
		public bool maintenance_running { get; set; }
		/// <summary>
		/// Both summaries are created up front, so a fresh ServicingStatus serializes with empty
		/// objects rather than nulls.
		/// </summary>
		public AvailableWindowsUpdatesSummary windows_updates_available { get; set; } = new AvailableWindowsUpdatesSummary();
		public RunningWindowsUpdatesSummary windows_updates_progress { get; set; } = new RunningWindowsUpdatesSummary() ;
	}

	public class RunningWindowsUpdatesSummary {
		public bool searching { get; set; }
		public bool downloading { get; set; }
		public bool installing { get; set; }
		public bool repairing { get; set; }
		public int progress { get; set; }

		public string current_update_installing { get; set; }
	}

	public class AvailableWindowsUpdatesSummary {
		public AvailableWindowsUpdatesSummary() {

		}

		/// <summary>
		/// Counts the top-level available items and sums their sizes; bundles inside an item add
		/// nothing. Two items of 100 and 250 bytes give updates_available 2 and download_size 350.
		/// </summary>
		public AvailableWindowsUpdatesSummary(WindowsUpdates updates) {
			this.date_checked = updates.date_checked;
			this.error = updates.error;
			foreach( WindowsUpdateItem item in updates.available ) {
				this.updates_available++;
				this.download_size += item.size;
			}
		}

		/// <summary>
		/// True when the item, or any bundle nested under it at any depth, lists a download; an
		/// item with no downloads whose one bundle has one download gives true.
		/// </summary>
		private bool GotDownloads( WindowsUpdateItem item ) {
			bool isTrue = false;
			isTrue |= item.downloads.Count > 0;

			foreach( var bundle in item.bundles )
				isTrue |= GotDownloads(bundle);

			return isTrue;
		}

		public string error { get; set; }
		/// <summary>
		/// Defaults to the time of construction; the constructor taking a WindowsUpdates copies
		/// that object's checked time over it.
		/// </summary>
		public DateTime date_checked { get; set; } = DateTime.Now;

		/// <summary>
		/// These are public fields, not properties, and Json.NET serializes them all the same.
		/// </summary>
		public int updates_available = 0;
		public long download_size = 0;
	}

	public class WindowsUpdates {
		public WindowsUpdates() {

		}

		public string error { get; set; }
		public DateTime date_checked { get; set; } = DateTime.Now;

		public List<WindowsUpdateItem> available { get; set; } = new List<WindowsUpdateItem>();
	}

	public class WindowsUpdateItem {
		public bool is_downloaded { get; set; }
		public List<WindowsUpdateItemDownload> downloads { get; set; } = new List<WindowsUpdateItemDownload>();

		public List<WindowsUpdateItem> bundles { get; set; } = new List<WindowsUpdateItem>();
		public List<string> supersedes { get; set; } = new List<string>();

		public string id { get; set; }
		public string title { get; set; }
		public string description { get; set; }

		public long size { get; set; }
	}

	public class WindowsUpdateItemDownload {
		public string url { get; set; }
	}

	public class WindowsUpdateInstallResults {
		public List<WindowsUpdateItemInstallResult> items { get; set; } = new List<WindowsUpdateItemInstallResult>();

	}

	public class WindowsUpdateItemInstallResult {

		public string title { get; set; }
		public string id { get; set; }

		public bool success { get; set; }
	}

}
