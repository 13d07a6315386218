/*
 * Holds the JSON description of one firmware image, which Json.NET reads from a file and writes
 * back to one; a collection class wraps a list of these under a firmware key.
 */
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace LLEAPSimulatorUpdateService.Models
{
	public class FirmwareManifestCollection
	{
		public List<FirmwareManifest> firmware { get; set; }
	}

	public class FirmwareManifest {
		public const string UPDATER_BASEBOARD = "BaseBoard";
		public const string UPDATER_BASEBOARDFFS = "BaseBoardFFS";
		public const string UPDATER_PIC24 = "PIC24HexParser";
		public const string UPDATER_STM32 = "STM32Gen1HexParser";
		public const string UPDATER_STM32_v2 = "STM32Gen2HexParser";

		public string identifier { get; set; }
		public string name { get; set; }
		public string version { get; set; }
		public string updater { get; set; }
		public string filename { get; set; }

		public string md5Hash { get; set; }

		public static FirmwareManifest CreateFromFile ( string path )
		{
			// Json.NET matches JSON keys to these lower-case property names, and a key missing
			// from the file leaves its property null.
			return JsonConvert.DeserializeObject<FirmwareManifest>(
				File.ReadAllText(path)
			);
		}

		public void Save( string path )
		{
			File.WriteAllText ( path, JsonConvert.SerializeObject(this) );
		}
	}
}
