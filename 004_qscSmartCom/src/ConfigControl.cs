/*
 * WPF settings control that builds its server list from the INI file at SmartCom.SrvListPath,
 * adding one item per section that has a non-empty Name entry, with the section name as Id and the
 * first Name value as Name; Password reads and writes the password box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

using TaldaNix.Shared;

namespace qsc.SmartCom {
	sealed partial class ConfigControl: UserControl {
		private struct ServerItem { public string Id { get; set; } public string Name { get; set; } }

		public string Password {
			get { return pswd.Password; }
			set { pswd.Password = value; }
		}
		public ConfigControl() {
			InitializeComponent();

			// Any exception while loading or reading the list disables the server box instead of
			// failing construction.
			try {
				var listIni = new IniFile();
				listIni.Load(SmartCom.SrvListPath);

				var list = new List<ServerItem>(listIni.Sections.Count - 1);
				IList<string> names;
				foreach(string id in listIni.Sections) {
					names = listIni[id, "Name"]; if(names == null || names.Count <= 0)
						continue;

					list.Add(new ServerItem { Id = id, Name = names[0] });
				}

				server.ItemsSource = list;
			}
			catch { server.IsEnabled = false; }
		}
	}
}
