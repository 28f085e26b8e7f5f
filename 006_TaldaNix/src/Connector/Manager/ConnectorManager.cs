/*
 * Finds connector classes in plug-in assemblies under the connectors folder next to the
 * executable, keeps each as a blank keyed by its attribute name, and manages the named live
 * containers built from those blanks. The static constructor scans the folder tree once and writes
 * info and errors to a MiniLog; a warning is shown only if an error was logged. Create and Delete
 * add and remove containers and raise ConnectorAdded or ConnectorRemoved. GetSettings turns every
 * container into a settings entry, and ApplySettings disposes all containers and rebuilds them
 * from such entries, finding each blank by the name stored in the entry.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Windows;
using TaldaNix.Serialization;
using TaldaNix.Types;

namespace TaldaNix.Connector.Manager
{
  static class ConnectorManager
  {
    #region Constants

    private const string
      connectorFilePattern = "qsc.*.dll";

    /// <summary>
    /// Constructor signature every connector class must expose, a single IConnectorContext
    /// parameter, looked up with GetConstructor in LoadBlanks.
    /// </summary>
    private static readonly Type[] ctorTypes = new Type[]{ typeof(IConnectorContext) };

    #endregion

    public static event ConnectorContainerEvent ConnectorAdded;
    public static event ConnectorContainerEvent ConnectorRemoved;

    /// <summary>
    /// Filled only by LoadBlanks. If two types share an attribute name, Add throws for the second
    /// one, and that error is caught and logged for that type.
    /// </summary>
    private static readonly Dictionary<string, ConnectorBlank> blanks;
    /// <summary>
    /// Keyed by the user-given container name. Create throws on a duplicate name before any event
    /// is raised.
    /// </summary>
    private static readonly Dictionary<string, ConnectorContainer> containers;

    static ConnectorManager()
    {
      blanks = new Dictionary<string, ConnectorBlank>();
      containers = new Dictionary<string, ConnectorContainer>();

      MiniLog log = new MiniLog();
      string path = Path.Combine(
        Program.ExeFolder,
        Env.Workspace.ConnectorsFolder
      );
      // Cuts the executable folder and its separator from log paths, so entries show paths
      // relative to it. For example, a 6-character folder gives a skip of 7.
      int logPrefixSkip = Program.ExeFolder.Length + 1;
      LoadBlanks(path, logPrefixSkip, log);

      if (log.WasError)
        Program.ShowMessage("При инициализации подключений возникли ошибки:\n" + log,
          MessageBoxImage.Warning);
    }

    /// <summary>
    /// Loads the matching files in path first and then recurses into every subdirectory with the
    /// same skip and log. A missing folder ends the scan silently, while any other listing error is
    /// logged.
    /// </summary>
    private static void LoadBlanks(string path, int logPrefixSkip, MiniLog log)
    {
      string[] fileNames, dirNames;

      try
      {
        fileNames = Directory.GetFiles(path, connectorFilePattern);
        dirNames = Directory.GetDirectories(path);
      }
      catch(DirectoryNotFoundException)
      {
        return;
      }
      catch(Exception x)
      {
        log.PutError(x.Message);
        return;
      }

      foreach(string fn in fileNames)
      {
        string logPrefix = fn.Remove(0, logPrefixSkip);
        try
        {
          bool wasConnector = false;
          // Any failure that affects the whole assembly, such as a load error, falls to the outer
          // catch. A failure for one type is logged there and the other types are still checked.
          Type[] exportedTypes = Assembly.LoadFrom(fn).GetExportedTypes();
          foreach(Type t in exportedTypes)
          {
            if(t.IsClass && typeof(IConnector).IsAssignableFrom(t))
            {
              try
              {
                // Set before validation, so a connector class that fails its checks still counts
                // and does not also trigger the "not found" error.
                wasConnector = true;
                object[] cAttrs = t.GetCustomAttributes(typeof(ConnectorAttribute), false);
                if (cAttrs.Length != 1)
                  throw new ConnectorException("Bad ConnectorAttribute count");
                ConnectorAttribute ca = (ConnectorAttribute)cAttrs[0];
                ConstructorInfo ci = t.GetConstructor(ctorTypes);
                if (ci == null)
                  throw new ConnectorException("Appropriate constructor not found");

                blanks.Add(ca.Name, new ConnectorBlank(ca, ci));
                log.PutInfo(logPrefix + ": " + ca.Name);
              }
              catch(Exception x)
              {
                log.PutError(logPrefix + ", " + t.Name + ": " + x.Message);
              }
            }
          }

          // An assembly that matches the file pattern but exports no IConnector class is reported
          // as an error.
          if(wasConnector == false)
            log.PutError(logPrefix + ": Connector types not found");
        }
        catch(Exception x)
        {
          log.PutError(logPrefix + ": " + x.Message);
        }
      }

      foreach(string dn in dirNames)
        LoadBlanks(dn, logPrefixSkip, log);
    }

    public static ConnectorContainer Create(string name, Quid id, ConnectorBlank blank)
    {
      ConnectorContainer connector = new ConnectorContainer(name, id, blank);
      containers.Add(name, connector);

      if (ConnectorAdded != null)
        ConnectorAdded(connector);

      return connector;
    }

    /// <summary>
    /// Only a container registered under cc.Name is removed, announced and disposed; an unknown one
    /// is ignored. It is removed before the event, so handlers can no longer look it up by name.
    /// </summary>
    public static void Delete(ConnectorContainer cc)
    {
      if (containers.Remove(cc.Name))
      {
        if (ConnectorRemoved != null)
          ConnectorRemoved(cc);
        cc.Dispose();
      }
    }

    #region Settings

    /// <summary>
    /// Builds one entry per container, in dictionary order. A connector that is not IConfigurable,
    /// or whose serialization throws, gets a NullNode carrying the blank name so that ApplySettings
    /// can still find its blank.
    /// </summary>
    public static ConnectorSettings[] GetSettings()
    {
      ConnectorSettings[] settings = new ConnectorSettings[containers.Count];
      int i = 0;
      MiniLog log = new MiniLog();
      ConnectorSettings cs;
      IConfigurable ic;
      foreach(ConnectorContainer cc in containers.Values)
      {
        cs = new ConnectorSettings();
        ic = cc.Connector as IConfigurable;
        cs.Name = cc.Name;
        cs.Id = cc.Id;
        if(ic != null)
        {
          try
          {
            cs.Connector = TaldaNix.Serialization.Serializer.Serialize(cc.Attribute.Name,
              ic.SettingsType, ic.Settings);
          }
          catch(Exception x)
          {
            log.PutError(cc.Name + ": " + x.Message);
            cs.Connector = new TaldaNix.Serialization.NullNode(cc.Attribute.Name);
          }
        }
        else
          cs.Connector = new TaldaNix.Serialization.NullNode(cc.Attribute.Name);
        settings[i++] = cs;
      }
      if (log.WasError)
        Program.ShowMessage("При сборе настроек подключений возникли ошибки:\n" + log,
          MessageBoxImage.Warning);
      return settings;
    }

    /// <summary>
    /// Every existing container is disposed first. An entry whose blank name is unknown is logged
    /// and skipped. If Create succeeds but applying the settings throws, the container stays
    /// registered and the error is logged.
    /// </summary>
    public static void ApplySettings(ConnectorSettings[] settings)
    {
      Shutdown();

      MiniLog log = new MiniLog();
      ConnectorBlank cb;
      ConnectorContainer cc;
      IConfigurable ic;
      foreach(ConnectorSettings cs in settings)
      {
        // The node name is the blank name written by GetSettings.
        blanks.TryGetValue(cs.Connector.Name, out cb);
        if (cb != null)
        {
          try
          {
            cc = Create(cs.Name, cs.Id, cb);
            ic = cc.Connector as IConfigurable;
            if(ic != null)
              ic.Settings = Serializer.Deserialize(ic.SettingsType, cs.Connector);
          }
          catch(Exception x)
          {
            log.PutError(cs.Name + ": " + x.Message);
          }
        }
        else
          log.PutError(cs.Name + ": не найден подходящий коннектор");
      }
      if (log.WasError)
        Program.ShowMessage("При настройке подключений возникли ошибки:\n" + log,
          MessageBoxImage.Warning);
    }

    public static void Shutdown()
    {
      // Each container gets ConnectorRemoved and is disposed. The dictionary is cleared only once,
      // after the loop, because a Dictionary cannot be changed while it is being enumerated.
      foreach(ConnectorContainer cc in containers.Values)
      {
        if (ConnectorRemoved != null)
          ConnectorRemoved(cc);
        cc.Dispose();
      }
      containers.Clear();
    }

    #endregion

    /// <summary>
    /// Returns the dictionary's live view rather than a copy, so later Create, Delete or Shutdown
    /// calls change what callers see. GetNames and GetConnectors behave the same way.
    /// </summary>
    public static ICollection<ConnectorBlank> GetBlanks()
    {
      return blanks.Values;
    }

    public static ICollection<string> GetNames()
    {
      return containers.Keys;
    }

    public static ConnectorContainer GetConnector(string name)
    {
      ConnectorContainer cc;
      containers.TryGetValue(name, out cc);
      return cc;
    }

    public static ICollection<ConnectorContainer> GetConnectors()
    {
      return containers.Values;
    }
  }
}
