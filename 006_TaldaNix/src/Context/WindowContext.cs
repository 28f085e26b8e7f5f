/*
 * Holds one window's scheme, settings and data, and announces changes to them. Replacing the
 * settings or the scheme raises ContextChanged with both the old and the new values, so
 * subscribers can compare them. ApplySettings also restarts history loading. The data provider is
 * created last, after all fields are set, and is disposed only after ContextDisposing has run.
 */
using System;
using TaldaNix.Data;
using TaldaNix.Data.History;
using TaldaNix.Workspace;

namespace TaldaNix.Context {
    internal delegate void WindowContextEventHandler
        (WindowContext wc,
        WindowContextEventArgs e);

    internal sealed class WindowContext: IDisposable {
        public event WindowContextEventHandler ContextChanged;
        public event Action ContextDisposing;
        public readonly string IdText;
        public readonly WindowDataProvider DataProvider;
        public readonly WindowData Data;
        public WindowScheme Scheme { get; private set; }
        public WindowSettings Settings { get; private set; }

        public WindowContext(WindowScheme scheme, WindowSettings settings,
            WindowData data) {
            Scheme = scheme;
            Settings = settings;
            Data = data;

            // Computed once, so it relies on ApplySettings carrying the Id over. For example, Id 5
            // gives "W5".
            IdText = "W" + settings.Id;
            DataProvider = new WindowDataProvider(this);
        }
        public void ApplySettings(WindowSettings settings,
            bool saveLocalSettings) {
            var old = Settings;
            Settings = settings;
            // This changes the incoming settings object itself, before any subscriber sees it.
            settings.Id = old.Id; // Id всегда актуальный
            // The event carries no old scheme, the previous settings, whether the security entry
            // differs, and the caller's save flag.
            if(ContextChanged != null)
                ContextChanged(this, new WindowContextEventArgs(null, old,
                    settings.Security.Entry != old.Security.Entry,
                    saveLocalSettings));
            // Runs after the handlers have seen the new settings, whether or not anyone
            // subscribed.
            HistoryLoader.Start();
        }
        public void ApplyScheme(WindowScheme scheme) {
            var old = Scheme;
            Scheme = scheme;
            // A scheme change never reports a security change and always asks for local settings
            // to be saved.
            if(ContextChanged != null)
                ContextChanged(this, new WindowContextEventArgs(old, Settings,
                    false, true));
        }

        public void Dispose() {
            // Subscribers run while DataProvider is still alive, so they can detach from its
            // streams first.
            if(ContextDisposing != null)
                ContextDisposing();
            DataProvider.Dispose();
        }
    } // class WindowContext
} // namespace TaldaNix.Context
