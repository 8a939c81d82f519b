/*
 * Lists processes from WMI's Win32_Process class and reports processes as they start or end.
 * listProcess runs a one-off query on the local root\CIMV2 namespace and can filter by name. The
 * two Watcher methods build WQL event queries that are polled every second and keep each watcher
 * in a static field. Each event goes through a WatcherProcess instance, which copies the event's
 * target instance into a ProcessInfomation and calls the supplied delegate with the sleep value it
 * captured. Calling a Watcher method again overwrites its field, so the matching Dispose method
 * stops only the newest watcher.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace kabaladriver.driversystem.hook
{
    public class WMIUtil
    {
        /// <summary>
        /// Set by WatcherCreatedProcess and stopped by DisposeCreatedProcessWatcher; it stays null
        /// until the first start, which is why the Dispose method checks for null.
        /// </summary>
        private static ManagementEventWatcher CreatedProcessWatcher;
        private static ManagementEventWatcher StopedProcessWatcher;

		public class ProcessInfomation
		{
			public int ProcessId
			{
				get;set;
			}
			public string Name
			{
				get; set;
			}
			public string ExecutablePath
			{
				get; set;
			}
			public int SessionId
			{
				get; set;
			}
			public string CommandLine
			{
				get; set;
			}
		}

		/// <summary>
		/// Returns every process when processName_optional is null or empty. Otherwise it returns
		/// only those whose Name equals it, ignoring case under the current culture, so
		/// "NOTEPAD.EXE" matches "notepad.exe".
		/// </summary>
		public static List<ProcessInfomation> listProcess(string processName_optional)
		{
			List<ProcessInfomation> processList = new List<ProcessInfomation>();
			SelectQuery selectQuery = new SelectQuery("SELECT SessionId,Name, ProcessId, CommandLine, ExecutablePath  FROM Win32_Process");
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\CIMV2"), selectQuery);
			ManagementObjectCollection instanceCollection = searcher.Get();
			if (instanceCollection != null)
			{
				foreach (ManagementObject item in instanceCollection)
				{
					ProcessInfomation info = new ProcessInfomation();
					// Convert.ToInt32 turns a null value into 0, so a missing SessionId or
					// ProcessId becomes 0 instead of throwing.
					info.SessionId = Convert.ToInt32(item["SessionId"]);
					info.ProcessId = Convert.ToInt32(item["ProcessId"]);
					info.Name = item["Name"].ToString();
					// Null path or command line values become empty strings, so callers get no
					// nulls in these two fields.
					info.ExecutablePath = item["ExecutablePath"] != null ? item["ExecutablePath"].ToString() : "";//获取可执行文件路径
					info.CommandLine = item["CommandLine"] != null ? item["CommandLine"].ToString() : "";//获取cmdline进程启动命令
					// The filter runs after info is fully built, so every process is still read
					// from WMI before it is filtered.
					if (processName_optional != null && processName_optional.Length > 0)
					{
						if (item["Name"].ToString().Equals(processName_optional, StringComparison.CurrentCultureIgnoreCase))
						{
							processList.Add(info);
						}
					}
					else
					{
						processList.Add(info);
					}
				}
			}
			return processList;
		}

		public static void DisposeCreatedProcessWatcher()
		{
			if (CreatedProcessWatcher != null)
			{
				CreatedProcessWatcher.Stop();
			}
		}

		public static void DisposeStopedProcessWatcher()
		{
			if (StopedProcessWatcher != null)
			{
				StopedProcessWatcher.Stop();
			}
		}

		private class WatcherProcess//嵌套类
		{
			onProcessEvent onProcessEvent;
			int sleepMillisecond;
			public WatcherProcess(onProcessEvent onProcessEvent, int sleepMillisecond)
			{
				this.onProcessEvent = onProcessEvent;
				this.sleepMillisecond = sleepMillisecond;
			}

			/// <summary>
			/// Runs on the watcher's event thread. NewEvent is the creation or deletion event, and
			/// its TargetInstance property holds the Win32_Process snapshot whose properties are
			/// copied below.
			/// </summary>
			public void onEventArrived(object sender, EventArrivedEventArgs e)
			{
				PropertyDataCollection properties = ((ManagementBaseObject)e.NewEvent["targetinstance"]).Properties;
				ProcessInfomation process = new ProcessInfomation();
				process.SessionId = Convert.ToInt32(properties["SessionId"].Value);
				process.ProcessId = Convert.ToInt32(properties["ProcessId"].Value);
				process.Name = properties["Name"].Value.ToString();
				// A missing property or a null value becomes "", the same as in listProcess.
				if (properties["CommandLine"] != null && properties["CommandLine"].Value != null)
				{
					process.CommandLine = properties["CommandLine"].Value.ToString();
				}
				else
				{
					process.CommandLine = "";
				}
				if (properties["ExecutablePath"] != null && properties["ExecutablePath"].Value != null)
				{
					process.ExecutablePath = properties["ExecutablePath"].Value.ToString();
				}
				else
				{
					process.ExecutablePath = "";
				}
				// sleepMillisecond is not used here; it is only passed on to the delegate
				// unchanged.
				if (this.onProcessEvent != null)
				{
					this.onProcessEvent(process, sleepMillisecond);
				}
			}
		}

		/// <summary>
		/// Receives the process snapshot and the sleepMillisecond value given when the watcher was
		/// started.
		/// </summary>
		public delegate void onProcessEvent(ProcessInfomation process,int sleepMillisecond);

		/// <summary>
		/// Passing a one-second interval to the WqlEventQuery makes WMI poll for new Win32_Process
		/// instances. A process that starts and ends within one poll can therefore go unreported.
		/// </summary>
		public static void WatcherCreatedProcess(string processName, onProcessEvent onProcessEvent,int sleepMillisecond)
		{
			string condition = "TargetInstance isa \"Win32_Process\"";
			if (processName != null && processName.Length > 0)
			{
				// Backslashes and single quotes are escaped with a backslash so the name stays
				// inside the WQL string literal; for example, O'x.exe becomes 'O\'x.exe'.
				condition = condition + "AND TargetInstance.Name = '" + processName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
			}
			WqlEventQuery query = new WqlEventQuery("__InstanceCreationEvent", new TimeSpan(0, 0, 1), condition);
			CreatedProcessWatcher = new ManagementEventWatcher();
			CreatedProcessWatcher.Query = query;
			CreatedProcessWatcher.Options.Timeout = new TimeSpan(0, 0, 5);
			CreatedProcessWatcher.EventArrived += new EventArrivedEventHandler((new WatcherProcess(onProcessEvent,sleepMillisecond)).onEventArrived);
			// Start subscribes asynchronously and returns at once; events keep arriving until
			// DisposeCreatedProcessWatcher calls Stop.
			CreatedProcessWatcher.Start();
		}

		/// <summary>
		/// Works like WatcherCreatedProcess but uses __InstanceDeletionEvent, so the snapshot
		/// passed to the delegate describes the process as it was when it ended.
		/// </summary>
		public static void WatcherStopedProcess(string processName, onProcessEvent onProcessEvent, int sleepMillisecond)
		{
			string condition = "TargetInstance isa \"Win32_Process\"";
			if (processName != null && processName.Length > 0)
			{
				condition = condition + "AND TargetInstance.Name = '" + processName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
			}
			WqlEventQuery query = new WqlEventQuery("__InstanceDeletionEvent", new TimeSpan(0, 0, 1), condition);
			StopedProcessWatcher = new ManagementEventWatcher();
			StopedProcessWatcher.Query = query;
			StopedProcessWatcher.Options.Timeout = new TimeSpan(0, 0, 5);
			StopedProcessWatcher.EventArrived += new EventArrivedEventHandler((new WatcherProcess(onProcessEvent,sleepMillisecond)).onEventArrived);
			StopedProcessWatcher.Start();
		}

	}
}
