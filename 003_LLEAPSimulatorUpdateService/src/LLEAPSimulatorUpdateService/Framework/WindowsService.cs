using System;
using System.ServiceProcess;

namespace LLEAPSimulatorUpdateService.Framework {
	/// <summary>
	/// A service that the harness runs, under the Windows service manager or in a console.
	/// </summary>
	public interface IWindowsService : IDisposable {
		void OnStart(string[] args);
		void OnStop();
		void OnPause();
		void OnContinue();
		void OnShutdown();
		void OnCustomCommand(int command);
	}

	/// <summary>
	/// How a service is named and installed in the Windows service manager.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class WindowsServiceAttribute : Attribute {
		public WindowsServiceAttribute(string name) {
			Name = name;
			DisplayName = name;
			StartMode = ServiceStartMode.Manual;
		}

		public string Name { get; private set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public string EventLogSource { get; set; }
		public string[] ServiceDependsOn { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public ServiceStartMode StartMode { get; set; }
	}

	/// <summary>
	/// The ServiceBase that the Windows service manager drives, handing each event to the
	/// IWindowsService it runs.
	/// </summary>
	public class WindowsServiceHarness : ServiceBase {
		private readonly IWindowsService service;

		public WindowsServiceHarness(IWindowsService service) {
			this.service = service;
			WindowsServiceAttribute attribute = service.GetType().GetAttribute<WindowsServiceAttribute>();
			ServiceName = attribute != null ? attribute.Name : service.GetType().Name;
			CanStop = true;
			CanShutdown = true;
			CanPauseAndContinue = true;
		}

		protected override void OnStart(string[] args) {
			service.OnStart(args);
		}

		protected override void OnStop() {
			service.OnStop();
		}

		protected override void OnPause() {
			service.OnPause();
		}

		protected override void OnContinue() {
			service.OnContinue();
		}

		protected override void OnShutdown() {
			service.OnShutdown();
		}

		protected override void OnCustomCommand(int command) {
			service.OnCustomCommand(command);
		}
	}
}
