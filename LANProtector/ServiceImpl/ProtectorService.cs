/*
 * Runs packet capture as a service: OnStart routes Core.WinPCap notifications to the event log,
 * then opens and starts listening on each device whose Address is not null, and OnStop disposes
 * Core.WinPCap.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Service;
using Winpcap;

namespace ServiceImpl
{
	class ProtectorService : ServiceBase
	{
		public ProtectorService()
		{
			ServiceName = ServiceHost.ServiceName;
			EventLog.Source = ServiceHost.ServerServiceName;
			EventLog.Log = ServiceHost.ServiceName;
		}

		protected override void OnStart(string[] args)
		{
			Core.WinPCap.NotificationMessage += WriteNotification;
			foreach (IDevice device in Core.WinPCap.Devices)
			{
				if (device.Address == null)
				{
					continue;
				}
				device.Open(65536, PCAP_OPENFLAGS.PCAP_OPENFLAG_PROMISCUOUS, 1000);
				device.StartListening();
			}
		}

		protected override void OnStop()
		{
			Core.WinPCap.Dispose();
		}

		void WriteNotification(string description, bool? start)
		{
			// A null start flag is logged as an error, true or false as information.
			EventLog.WriteEntry(description, start == null ? EventLogEntryType.Error : EventLogEntryType.Information);
		}
	}
}
