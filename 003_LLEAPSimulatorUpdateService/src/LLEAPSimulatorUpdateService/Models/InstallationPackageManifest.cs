/*
 * Describes an installation package read from a JSON file: its id, version, md5, size, payload
 * format, patch info and any firmware images it carries.
 */
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace LLEAPSimulatorUpdateService.Models
{
	public class InstallationPackageManifest
	{
		public const string PAYLOADFORMAT_NSIS = "nsis";
		public const string PAYLOADFORMAT_MSI = "msi";
		public const string PAYLOADFORMAT_EXE = "exe";

		public string idpackage { get; set; }
		public string version { get; set; }

		public string md5 { get; set; }

		/// <summary>
		/// Nullable, so a file without this key reads as null rather than zero.
		/// </summary>
		public long? size_bytes { get; set; }
		public string payload_format { get; set; }
		public string payload_installer_title { get; set; }

		public UnifiedTools_CS.PatchProductInfo patchinfo { get; set; }

		public List<FirmwareManifest> firmware { get; set; }

		public static InstallationPackageManifest CreateFromFile ( string path )
		{
			// With metadata handling set to Ignore, keys such as $id, $ref and $type are not taken
			// as Json.NET metadata.
			return JsonConvert.DeserializeObject<InstallationPackageManifest>(
				System.IO.File.ReadAllText(path),
				new JsonSerializerSettings {
					MetadataPropertyHandling = MetadataPropertyHandling.Ignore
				}
			);
		}
	}
}
