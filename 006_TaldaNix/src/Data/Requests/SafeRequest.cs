using TaldaNix.Shared;

namespace TaldaNix.Data.Requests {
    /// <summary>
    /// Представляет запрос с обработчиком, вызываемым в контексте главного
    /// потока приложения. Поэтому конструкторы этого класса должны быть
    /// выполнены из главного потока приложения.
    /// </summary>
    internal abstract class SafeRequest : StreamDataRequest {
        private StreamDataHandler[] safeHandlers;

        protected SafeRequest(StreamDataRequestType type, Security security)
            : base(type, security)
        {
            // Starts as an empty array rather than null, so HandlerCount and SafePutData need no
            // null check.
            safeHandlers = new StreamDataHandler[0];
        }

        /// <summary>
        /// Возвращает количество обработчиков событий.
        /// </summary>
        public virtual int HandlerCount {
            get {
                return safeHandlers.Length;
            }
        }

        public event StreamDataHandler SafeHandler {
            add {
                ArrayUtils.AddItem(ref safeHandlers, value);
            }
            remove {
                ArrayUtils.RemoveItem(ref safeHandlers, value);
            }
        }

        /// <summary>
        /// Runs each handler on the caller's thread. An exception from one handler skips the
        /// handlers after it.
        /// </summary>
        public void SafePutData(StreamData data) {
            for (int i = 0; i < safeHandlers.Length; i++) {
                safeHandlers[i](data);
            }
        }
    }
}
