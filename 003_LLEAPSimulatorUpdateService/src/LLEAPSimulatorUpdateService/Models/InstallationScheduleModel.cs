/*
 * Models an installation schedule: a time window, reboot and proxy settings, servicing switches,
 * and lists of scheduled and executed module steps, each step holding an id, error text and forced
 * flag.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace LLEAPSimulatorUpdateService.Models
{
	public class InstallationScheduleModel
	{
		public DateTime start { get; set; }
		public DateTime end { get; set; }

		public bool forceReboot { get; set; }
		public string proxy { get; set; }

		public ServicingSetup servicing { get; set; } = new ServicingSetup();

		public List<SimulatorInstallationStep> scheduled { get; set; }
		public List<SimulatorInstallationStep> executed { get; set; }

		/// <summary>
		/// Both lists start empty, so a schedule built in code, or read from JSON that lacks these
		/// keys, holds no null lists.
		/// </summary>
		public InstallationScheduleModel( )
		{
			this.executed = new List<SimulatorInstallationStep>();
			this.scheduled = new List<SimulatorInstallationStep>();
		}
	}

	public class ServicingSetup {
		public bool maintenance { get; set; }
		public bool winupdates { get; set; }
		public string error { get; set; }
	}

	public class SimulatorInstallationStep
	{
		public string idmodule { get; set; }
		public string error { get; set; }
		public bool forced { get; set; }

		public SimulatorInstallationStep()
		{
			this.forced = false;
		}
	}
}
