/*
 * Fills the server drop-down from the srvlist.ini sections, in the order Sections gives them. Each
 * section with at least one Name value becomes an item holding the section id and its first Name.
 * If loading or reading the file throws, the list is disabled and construction still succeeds.
 */
using System.Collections.Generic;
using System.Windows.Controls;

using TaldaNix.Shared;

namespace qsc.Transaq {
	/// <summary>
	/// Settings of the connector: server from srvlist.ini, login, password
	/// </summary>
	sealed partial class ConfigControl : UserControl {
		private struct ServerItem { public string Id { get; set; } public string Name { get; set; } }

		public string Password {
			get { return pswd.Password; }
			set { pswd.Password = value; }
		}

		public ConfigControl() {
			InitializeComponent();

			try {
				var listIni = new IniFile();
				listIni.Load(ConnectorCore.SrvListPath);

				var list = new List<ServerItem>();
				foreach (string id in listIni.Sections) {
					var names = listIni[id, "Name"];
					if (names == null || names.Count <= 0) continue;
					list.Add(new ServerItem { Id = id, Name = names[0] });
				}

				server.ItemsSource = list;
			}
			catch { server.IsEnabled = false; }
		}
	}
}
