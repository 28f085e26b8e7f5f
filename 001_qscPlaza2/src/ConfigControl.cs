/*
 * Edits the router server list and the password in a settings panel. The constructor loads the
 * router ini file, or a defaults file when that is missing, and fills an observable list whose
 * first entry is the default server and whose other entries are direct servers. The preset buttons
 * replace or extend that list, and the collection-changed handler moves the default mark to
 * whichever entry is first. Apply writes the list back to the router ini file under the same two
 * keys and copies the password into Settings.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TaldaNix.Shared;

namespace qsc.Plaza2
{
internal sealed partial class ConfigControl : UserControl
{
public readonly Settings Settings;

private const string ROUTER_SECTION = "P2MQRouter";
private const string PORT = "port";

private const string SRV_SECTION = "ROUTEINFO";
private const string DEFAULT_SRV = "default";
private const string DIRECT_SRV = "direct";
/// <summary>
/// Kept after loading so that Apply writes back the same object it read, changing only the two
/// server keys.
/// </summary>
private readonly IniFile iniFile;

private readonly ObservableCollection<P2Server> srvList;
/// <summary>
/// Entry that now carries the default mark; it is compared by reference, so marks change only when
/// a different object becomes first.
/// </summary>
private P2Server defaultServer;

public ConfigControl(Settings settings)
{
	Settings = settings;
	DataContext = settings;
	InitializeComponent();
	//----------------------------------------------------------
	srvList = new ObservableCollection<P2Server>();
	try
	{
		iniFile = new IniFile();
		// A missing router file is not an error here: the defaults file is read instead, but Apply
		// still saves to the router path.
		try { iniFile.Load(Plaza2.RouterIniFilePath); }
		catch(System.IO.FileNotFoundException) { iniFile.Load(Plaza2.RouterDefFilePath); }
		// default server
		var def = iniFile[SRV_SECTION, DEFAULT_SRV];
		// Only the first value under the default key is used; any further values are dropped and
		// Apply does not write them back.
		if(def != null && def.Count>0) srvList.Add(new P2Server(def[0]));
		// direct servers
		var lst = iniFile[SRV_SECTION, DIRECT_SRV];
		if(lst != null)
			foreach(string srv in lst)
				srvList.Add(new P2Server(srv));
	}
	catch(Exception ex) { MessageBox.Show(ex.Message,
		"Ошибка",MessageBoxButton.OK,MessageBoxImage.Error,
		MessageBoxResult.OK,MessageBoxOptions.ServiceNotification); }
	pswd.Password = settings.Password;
	//----------------------------------------------------------
	srvList.CollectionChanged += srvList_CollectionChanged;
	servers.ItemsSource = srvList;
	// Called once by hand with null arguments, which the handler ignores, so the loaded first
	// entry is marked as default before any change happens.
	srvList_CollectionChanged(this, null);
}

private void srvList_CollectionChanged(object sender,
	System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
{
	// An empty list clears the reference without touching the removed entry, so the next first
	// entry gets marked fresh.
	if(srvList.Count==0) { defaultServer = null; return; }
	if(defaultServer!=srvList[0])
	{
		if(defaultServer!=null) defaultServer.SetType(false);
		(defaultServer = srvList[0]).SetType(true);
	}
}

#region INotifyPropertyChanged Members

/// <summary>
/// Row of the server grid; of its properties, only Type and Port raise PropertyChanged.
/// </summary>
private sealed class P2Server : INotifyPropertyChanged
{
	private bool isDefault;
	private string port;
	public event PropertyChangedEventHandler PropertyChanged;

	public void SetType(bool isDefault)
	{
		if(this.isDefault!=isDefault)
		{
			this.isDefault = isDefault;
			if(PropertyChanged!=null)
				PropertyChanged(this, new PropertyChangedEventArgs("Type"));
		}
	}

	public string Type { get {return isDefault? "Дефолтный" : "Директный";} }
	public string Value {
		get {return Address+":"+port;}
		set {
			var arr = value.Split(':');
			if(arr.Length==2)
			{
				Address = arr[0];
				port = arr[1];
			}
			else
			{
				Address = "0.0.0.0";
				port = "0";
			}
		}
	}

	public string Address { get; set; }
	public string Port {
		get {return port;}
		set {
			int p;
			// Non-numeric or negative input becomes 0 and values above 65535 are capped, so 70000
			// is stored as 65535 while 8080 stays 8080.
			if(int.TryParse(value, out p) && p>=0)
				port = p>0xFFFF? 0xFFFF.ToString() : p.ToString();
			else port = "0";
			if(PropertyChanged!=null)
				PropertyChanged(this, new PropertyChangedEventArgs("Port"));
		}
	}

	public P2Server()
	{
		Address = "91.208.232.243";
		port = "4001";
	}

	public P2Server(string value) { Value = value; }
}

#endregion

/// <summary>
/// This preset and the next three replace the whole list; Clear unmarks the default through the
/// handler, and the first entry added then becomes the default.
/// </summary>
private void preset_vpn(object sender, RoutedEventArgs e)
{
	srvList.Clear();
	srvList.Add(new P2Server("91.203.252.33:4001"));
	srvList.Add(new P2Server("91.203.252.33:4000"));
	srvList.Add(new P2Server("91.203.252.33:4003"));
	srvList.Add(new P2Server("91.203.252.33:4004"));
}

private void preset_inet(object sender, RoutedEventArgs e)
{
	srvList.Clear();
	srvList.Add(new P2Server("91.208.232.243:4001"));
	srvList.Add(new P2Server("91.208.232.243:4000"));
	srvList.Add(new P2Server("91.208.232.243:4003"));
	srvList.Add(new P2Server("91.208.232.243:4004"));
}

private void preset_test(object sender, RoutedEventArgs e)
{
	srvList.Clear();
	srvList.Add(new P2Server("91.208.232.244:3001"));
	srvList.Add(new P2Server("91.208.232.244:3000"));
	srvList.Add(new P2Server("91.208.232.244:3003"));
	srvList.Add(new P2Server("91.208.232.244:3004"));
}

private void preset_game(object sender, RoutedEventArgs e)
{
	srvList.Clear();
	srvList.Add(new P2Server("91.203.254.38:4001"));
}

/// <summary>
/// This preset and the next three append one entry without clearing, so on an empty list it becomes
/// the default and otherwise it is a direct server.
/// </summary>
private void preset_asts_vpn(object sender, RoutedEventArgs e)
{
	srvList.Add(new P2Server("91.203.254.33:4101"));
}

private void preset_p1_vpn(object sender, RoutedEventArgs e)
{
	srvList.Add(new P2Server("91.203.254.35:4001"));
}

private void preset_asts_inet(object sender, RoutedEventArgs e)
{
	srvList.Add(new P2Server("91.208.232.243:4101"));
}

private void preset_p1_inet(object sender, RoutedEventArgs e)
{
	srvList.Add(new P2Server("91.208.232.243:14001"));
}

private void clearServers_Click(object sender, RoutedEventArgs e)
{
	srvList.Clear();
}

/// <summary>
/// The first entry is saved as the single default server and the others, in order, as direct
/// servers; three entries give one default and a two-element direct array, and an empty list passes
/// null for both keys.
/// </summary>
public void Apply()
{
	try
	{
		string[] defSrv, dirSrv;
		if(srvList.Count>0)
		{
			defSrv = new string[1] { srvList[0].Value };
			dirSrv = new string[srvList.Count-1];
			for(int i=1; i<srvList.Count; i++)
				dirSrv[i-1] = srvList[i].Value;
		}
		else { defSrv = null; dirSrv = null; }
		//--------------------------------------------------------
		iniFile[SRV_SECTION, DEFAULT_SRV] = defSrv;
		iniFile[SRV_SECTION, DIRECT_SRV] = dirSrv;
		iniFile.Save(Plaza2.RouterIniFilePath);
		//--------------------------------------------------------
	}
	catch(Exception ex) { MessageBox.Show(ex.Message,
		"Ошибка",MessageBoxButton.OK,MessageBoxImage.Error,
		MessageBoxResult.OK,MessageBoxOptions.ServiceNotification); }
	// Runs even when saving the ini file fails, because it sits outside the try block.
	Settings.Password = pswd.Password;
}

} // ConfigControl
} // qsc.Plaza2
