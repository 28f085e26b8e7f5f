/*
 * Groups history handlers by their security's CName, so that each distinct CName shares one
 * ConnectorHistoryLoader. The loader is created on the first Attach and disposed when its last
 * handler detaches. A static enabled flag is copied into each new loader. Enable and Disable push
 * the flag to existing loaders only when it actually changes. Start starts every loader present at
 * the time of the call.
 */
namespace TaldaNix.Data.History
{
    using System.Collections.Generic;

    internal static class HistoryLoader
    {
        static readonly Dictionary<string, ConnectorHistoryLoader> chLoaders = new Dictionary<string, ConnectorHistoryLoader>();
        /// <summary>
        /// Initial state given to loaders created later, so a loader created after Enable starts
        /// out enabled.
        /// </summary>
        static bool isEnabled = false;

        public static void Attach(HistoryHandler handler)
        {
            ConnectorHistoryLoader loader;
            if (!chLoaders.TryGetValue(handler.Security.CName, out loader))
            {
                loader = new ConnectorHistoryLoader(handler.Security.CName, isEnabled);
                chLoaders.Add(handler.Security.CName, loader);
            }
            loader.Attach(handler);
        }

        public static void Detach(HistoryHandler handler)
        {
            ConnectorHistoryLoader loader;
            if (chLoaders.TryGetValue(handler.Security.CName, out loader))
            {
                loader.Detach(handler);
                // Removal comes before Dispose, so the dictionary never keeps a disposed loader,
                // and a later Attach for the same CName builds a fresh one.
                if (loader.HandlerCount == 0)
                {
                    chLoaders.Remove(handler.Security.CName);
                    loader.Dispose();
                }
            }
        }

        public static void Start()
        {
            foreach (ConnectorHistoryLoader loader in chLoaders.Values)
                loader.Start();
        }

        public static void Enable()
        {
            if (!isEnabled)
            {
                isEnabled = true;
                foreach (ConnectorHistoryLoader loader in chLoaders.Values)
                    loader.Enable();
            }
        }

        public static void Disable()
        {
            if (isEnabled)
            {
                isEnabled = false;
                foreach (ConnectorHistoryLoader loader in chLoaders.Values)
                    loader.Disable();
            }
        }
    }
}
