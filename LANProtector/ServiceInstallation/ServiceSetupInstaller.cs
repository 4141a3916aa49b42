/*
 * Builds the installer that registers a Windows service together with its event log source when
 * the assembly is run through an install utility. The static constructor calls
 * NativeLibraryLoader.LoadNativeLibrary before any instance exists, and each string setting comes
 * from NativeLibraryLoader.FromBase64Text. The instance constructor first creates a process
 * installer and a service installer, then sets the service's dependencies from the OS version,
 * then adjusts the event log installer found among the service installer's children. Every
 * framework member is reached through a small static helper that takes object and casts it to the
 * real type.
 */
namespace ServiceInstallation
{
	using System;
	
	/// <summary>
	/// RunInstaller(true) makes installer tools create and run this class when they scan the
	/// assembly.
	/// </summary>
	[System.ComponentModel.RunInstaller(true)]

	public class ServiceSetupInstaller : System.Configuration.Install.Installer
	{
		private object components;

		/// <summary>
		/// Both installer fields are typed as object and are cast back to their framework types
		/// inside each helper.
		/// </summary>
		private object processInstaller;

		private object serviceInstaller;

		/// <summary>
		/// A static constructor runs once, before the first instance is created or any static
		/// member is used, so the native load always happens before InitializeComponent.
		/// </summary>
		static ServiceSetupInstaller()
		{
			NativeLibraryLoader.LoadNativeLibrary();
		}

		/// <summary>
		/// Order matters: InitializeComponent must run first, because the next two calls work on
		/// serviceInstaller and would fail while it is still null.
		/// </summary>
		public ServiceSetupInstaller()
		{
			InitializeComponent();
			SetServiceDependencies();
			ConfigureEventLogInstaller();
		}

		/// <summary>
		/// The component field is disposed only on an explicit Dispose call, where disposing is
		/// true, and only when it is set; base cleanup runs in every case.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				DisposeObject(components);
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The service runs as LocalSystem, so the username and password stay null and no
		/// credentials prompt appears. Both new installers are added to this installer's own
		/// collection, process installer first.
		/// </summary>
		private void InitializeComponent()
		{
			processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			serviceInstaller = new System.ServiceProcess.ServiceInstaller();
			SetAccount(processInstaller, System.ServiceProcess.ServiceAccount.LocalSystem);
			SetPassword(processInstaller, null);
			SetUsername(processInstaller, null);
			SetDescription(serviceInstaller, NativeLibraryLoader.FromBase64Text("UAByAG8AdABlAGMAdABzACAATABvAGMAYQBsACAAQQByAGUAYQAgAE4AZQB0AHcAbwByAGsAcwAgAGYAcgBvAG0AIAB1AG4AYQB1AHQAaABvAHIAaQB6AGUAZAAgAGEAYwBjAGUAcwBzAA=="));
			SetDisplayName(serviceInstaller, NativeLibraryLoader.FromBase64Text("QQB4AGkAbwBtAEMAbwBkAGUAcgBzACAATABBAE4AUAByAG8AdABlAGMAdABvAHIAIABTAGUAcgB2AGUAcgA="));
			SetServiceName(serviceInstaller, NativeLibraryLoader.FromBase64Text("TABBAE4AUAByAG8AdABlAGMAdABvAHIAUwBlAHIAdgBpAGMAZQA="));
			SetStartType(serviceInstaller, System.ServiceProcess.ServiceStartMode.Automatic);
			object installers = GetInstallers(this);
			System.Configuration.Install.Installer[] newInstallers = new System.Configuration.Install.Installer[2]
			{
				(System.Configuration.Install.Installer)processInstaller,
				(System.Configuration.Install.Installer)serviceInstaller
			};
			AddInstallers(installers, newInstallers);
		}

		/// <summary>
		/// The dependency list is chosen from Environment.OSVersion and is written to the service
		/// installer in a single step at the end.
		/// </summary>
		private void SetServiceDependencies()
		{
			string[] dependencies = null;
			// Version 5.0 takes this branch and gets five entries; 5.1 fails both tests and falls
			// to the last branch; 6.1 or 10.0 takes the middle branch. The middle and last
			// branches build the same three entries.
			if (GetVersionMajor(GetVersion(GetOSVersion())) == 5 && GetVersionMinor(GetVersion(GetOSVersion())) == 0)
			{
				string[] legacyDependencies = new string[5];
				legacyDependencies[0] = NativeLibraryLoader.FromBase64Text("RQB2AGUAbgB0AEwAbwBnAA==");
				legacyDependencies[1] = NativeLibraryLoader.FromBase64Text("TgBQAEYA");
				legacyDependencies[2] = NativeLibraryLoader.FromBase64Text("");
				legacyDependencies[3] = NativeLibraryLoader.FromBase64Text("TgBNAA==");
				legacyDependencies[4] = NativeLibraryLoader.FromBase64Text("");
				dependencies = legacyDependencies;
			}
			else if (GetVersionMajor(GetVersion(GetOSVersion())) >= 6)
			{
				string[] modernDependencies = new string[3];
				modernDependencies[0] = NativeLibraryLoader.FromBase64Text("RQB2AGUAbgB0AEwAbwBnAA==");
				modernDependencies[1] = NativeLibraryLoader.FromBase64Text("TgBQAEYA");
				modernDependencies[2] = NativeLibraryLoader.FromBase64Text("");
				dependencies = modernDependencies;
			}
			else
			{
				string[] defaultDependencies = new string[3];
				defaultDependencies[0] = NativeLibraryLoader.FromBase64Text("RQB2AGUAbgB0AEwAbwBnAA==");
				defaultDependencies[1] = NativeLibraryLoader.FromBase64Text("TgBQAEYA");
				defaultDependencies[2] = NativeLibraryLoader.FromBase64Text("");
				dependencies = defaultDependencies;
			}
			// The chosen array replaces any list set before; some branch always assigns it, so the
			// value passed here is never the null initial value.
			SetServicesDependedOn(serviceInstaller, dependencies);
		}

		/// <summary>
		/// Scans the service installer's child installers and configures only the first
		/// EventLogInstaller found, then returns; when none is present, nothing is changed.
		/// </summary>
		private void ConfigureEventLogInstaller()
		{
			System.Configuration.Install.Installer installer = null;
			System.Diagnostics.EventLogInstaller eventLogInstaller = null;
			System.Collections.IEnumerator enumerator = (System.Collections.IEnumerator)GetInstallerEnumerator(GetInstallers(serviceInstaller));
			System.IDisposable disposable;
			try
			{
				while (MoveNextInstaller(enumerator))
				{
					installer = (System.Configuration.Install.Installer)GetCurrentInstaller(enumerator);
					eventLogInstaller = installer as System.Diagnostics.EventLogInstaller;
					if (eventLogInstaller == null)
					{
						continue;
					}
					// Runs at construction, before install: if the source is already registered on
					// this machine it is deleted, so the EventLogInstaller can register it again
					// under the log name set next.
					if (EventSourceExists(NativeLibraryLoader.FromBase64Text("TABBAE4AUAByAG8AdABlAGMAdABvAHIAUwBlAHIAdgBlAHIA")))
					{
						RemoveEventSource(NativeLibraryLoader.FromBase64Text("TABBAE4AUAByAG8AdABlAGMAdABvAHIAUwBlAHIAdgBlAHIA"));
					}
					SetLogName(eventLogInstaller, NativeLibraryLoader.FromBase64Text("TABBAE4AUAByAG8AdABlAGMAdABvAHIA"));
					SetSource(eventLogInstaller, NativeLibraryLoader.FromBase64Text("TABBAE4AUAByAG8AdABlAGMAdABvAHIAUwBlAHIAdgBlAHIA"));
					// NoAction leaves the log and its source in place when the service is
					// uninstalled.
					SetUninstallAction(eventLogInstaller, System.Configuration.Install.UninstallAction.NoAction);
					return;
				}
			}
			finally
			{
				// The finally block also runs on the early return, so the enumerator is disposed
				// on every path out of the loop.
				disposable = enumerator as System.IDisposable;
				if (disposable != null)
				{
					DisposeObject(disposable);
				}
			}
		}

		/// <summary>
		/// Each helper below does one member access after a cast from object; a wrong argument type
		/// throws InvalidCastException. NoInlining keeps each helper a separate call.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void DisposeObject(object target)
		{
			((System.IDisposable)target).Dispose();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetAccount(object target, System.ServiceProcess.ServiceAccount value)
		{
			((System.ServiceProcess.ServiceProcessInstaller)target).Account = value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetPassword(object target, object value)
		{
			((System.ServiceProcess.ServiceProcessInstaller)target).Password = (string)value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetUsername(object target, object value)
		{
			((System.ServiceProcess.ServiceProcessInstaller)target).Username = (string)value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetDescription(object target, object value)
		{
			((System.ServiceProcess.ServiceInstaller)target).Description = (string)value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetDisplayName(object target, object value)
		{
			((System.ServiceProcess.ServiceInstaller)target).DisplayName = (string)value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetServiceName(object target, object value)
		{
			((System.ServiceProcess.ServiceInstaller)target).ServiceName = (string)value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetStartType(object target, System.ServiceProcess.ServiceStartMode value)
		{
			((System.ServiceProcess.ServiceInstaller)target).StartType = value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static object GetInstallers(object target)
		{
			// Returns the child installer collection, which AddInstallers and
			// GetInstallerEnumerator cast back.
			return ((System.Configuration.Install.Installer)target).Installers;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void AddInstallers(object target, object value)
		{
			((System.Configuration.Install.InstallerCollection)target).AddRange((System.Configuration.Install.Installer[])value);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static object GetOSVersion()
		{
			// Called anew for each version test in SetServiceDependencies.
			return System.Environment.OSVersion;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static object GetVersion(object target)
		{
			return ((System.OperatingSystem)target).Version;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static int GetVersionMajor(object target)
		{
			return ((System.Version)target).Major;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static int GetVersionMinor(object target)
		{
			return ((System.Version)target).Minor;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetServicesDependedOn(object target, object value)
		{
			((System.ServiceProcess.ServiceInstaller)target).ServicesDependedOn = (string[])value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static object GetInstallerEnumerator(object target)
		{
			// InstallerCollection derives from CollectionBase, which is why this cast succeeds for
			// the collection GetInstallers returns.
			return ((System.Collections.CollectionBase)target).GetEnumerator();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static object GetCurrentInstaller(object target)
		{
			return ((System.Collections.IEnumerator)target).Current;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static bool EventSourceExists(object source)
		{
			// SourceExists looks the name up across the machine's event logs.
			return System.Diagnostics.EventLog.SourceExists((string)source);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void RemoveEventSource(object source)
		{
			// Removes the source's registration from whichever log holds it.
			System.Diagnostics.EventLog.DeleteEventSource((string)source);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetLogName(object target, object value)
		{
			((System.Diagnostics.EventLogInstaller)target).Log = (string)value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetSource(object target, object value)
		{
			((System.Diagnostics.EventLogInstaller)target).Source = (string)value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static void SetUninstallAction(object target, System.Configuration.Install.UninstallAction value)
		{
			((System.Diagnostics.EventLogInstaller)target).UninstallAction = value;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
internal static bool MoveNextInstaller(object target)
		{
			return ((System.Collections.IEnumerator)target).MoveNext();
		}
	}
}
