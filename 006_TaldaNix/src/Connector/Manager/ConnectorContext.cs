/*
 * Gives a connector instance its environment: an instance id, the application name and version,
 * shared workspace paths for connector files and logs, and the log retention value. The log prefix
 * is passed on to the StatusRequest base.
 */
using System;
using System.IO;
using TaldaNix.Data.Requests;

namespace TaldaNix.Connector.Manager {
	internal sealed class ConnectorContext: StatusRequest, IConnectorContext {
		/// <summary>
		/// Both paths are built once per process from the executable folder and shared by every
		/// context.
		/// </summary>
		private static readonly string
			workPath = Path.Combine(Program.ExeFolder, Env.Workspace.ConnectorsFolder),
			logsPath = Path.Combine(Program.ExeFolder, Env.Workspace.LogsFolder);

		public int InstanceId { get; private set; }
		public string AppName { get { return "TaldaNix"; } }
		public Version AppVersion { get { return Program.Version; } }
		public string WorkPath { get { return workPath; } }
		public string LogPath { get { return logsPath; } }
		public int LogFilesTtl { get { return Env.Workspace.LogFilesTtl; } }

		public ConnectorContext(int instanceId, string logPrefix)
			: base(logPrefix) {
			InstanceId = instanceId;
		}
	}
}
