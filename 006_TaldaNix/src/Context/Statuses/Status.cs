/*
 * Base for status objects that hold connection, warning and timed error flags, plus a change flag
 * that consumers read once. The setters and SetError raise the change flag, and Updated returns it
 * and clears it, so each change is reported to a single read.
 */
namespace TaldaNix.Context.Statuses
{
    abstract class Status
    {
        #region Fields
        /// <summary>
        /// Milliseconds left during which IsError reports an error; each IsError read counts it
        /// down.
        /// </summary>
        int errorRestTime; // Время для IsError, мс
        bool isConnected, isWarning;
        bool updated = true;
        #endregion

        // Требуют реализации
        public abstract string Text { get; }

        // Только чтение для потребления, чтобы не сбросить
        public virtual bool Updated
        {
            get
            {
                // The read clears the flag, so a second read with no new change returns false.
                if (updated)
                {
                    updated = false;
                    return true; // Имело место обновление
                }
                return false; // Обновления не было
            }
        }

        protected void SetUpdated() { updated = true; }

        public bool IsConnected
        {
            get { return isConnected; }

            protected set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    // Regaining the connection drops any pending error countdown.
                    if (isConnected)
                        errorRestTime = 0;
                    updated = true;
                }
            }
        }

        public bool IsWarning
        {
            get { return isWarning; }

            protected set
            {
                if (isWarning != value)
                {
                    isWarning = value;
                    updated = true;
                }
            }
        }

        // Меняет состояние. Для получения предупреждения об ошибке
        // следует выполнять период, меньший Env.Workspace.StatusLogErrorShowTime
        public bool IsError
        {
            get
            {
                // Each read subtracts Env.SlowRefreshInterval: with a show time of 3000 and an
                // interval of 1000, three reads return true and the fourth returns false. Marking
                // updated keeps the status refreshing while the error is shown.
                if (errorRestTime > 0)
                {
                    errorRestTime -= Env.SlowRefreshInterval;
                    updated = true;
                    return true;
                }
                return false;
            }
        }

        protected void SetError()
        {
            errorRestTime = Env.Workspace.StatusLogErrorShowTime;
            updated = true;
        }
    }
}
