/*
 * Carries the status of one module: its id, version, current action with its percent progress,
 * error text, notes and the package or firmware manifest behind it; static strings give named
 * values for actions, a module id and error texts.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace LLEAPSimulatorUpdateService.Models
{
	public class ModuleStatusModel
	{
		/// <summary>
		/// Action_None is the empty string, the same value the constructor puts in
		/// action_in_progress, so a new model carries Action_None.
		/// </summary>
		public static string Action_None = "";
		public static string Action_Installing = "installing";
		public static string Action_Queued = "queued";
		public static string Action_Transferring = "transferring";

		public static string Module_LLEAP = "LLEAP";

		public static string Error_UploadFail = "Upload failed";
		public static string Error_UploadVerificationFail = "Upload verification failed";

		public static string Error_UpdateFail = "Update failed";
		public static string Error_NoManifest = "No manifest found";

		public static string Error_SkippedNoBootVersion = "Skipped: No boot version";
		public static string Error_SkippedSameVersion = "Skipped: Same version";
		public static string Error_SkippedUnableToUpdate = "Skipped: Unable to update";
		public static string Error_SkippedCommunicationProblem = "Skipped: Communication problems";

		public ModuleStatusModel()
		{
			this.action_in_progress = "";
		}
		public string idmodule { get; set; }
		public string action_in_progress { get; set; }
		public int action_progress_percent { get; set; }
		public string action_error { get; set; }
		public bool action_executed { get; set; }
		public string version { get; set; }
		/// <summary>
		/// Stays null until set, because the constructor fills only action_in_progress.
		/// </summary>
		public Dictionary<string, string> notes { get; set; }

		public InstallationPackageManifest package_manifest { get; set; }
		public FirmwareManifest firmware_manifest { get; set; }
	}
}
