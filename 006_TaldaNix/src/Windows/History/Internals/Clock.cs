using System;

namespace TaldaNix.Windows.History.Internals {
    /// <summary>
    /// This is a struct, so every copy holds its own state. Changes must go through the stored
    /// field, not a copy.
    /// </summary>
    internal struct Clock {
        /// <summary>
        /// Время, соответствующее <see cref="startDateTime"/>.
        /// </summary>
        private DateTime baseDateTime;
        /// <summary>
        /// Если кликера активирован, равен реальному времени запуска кликера.
        /// Если нет, равен <see cref="DateTime.MaxValue"/>.
        /// </summary>
        private DateTime startDateTime;
        /// <summary>
        /// Множитель скорости событий относительно реального времени.
        /// </summary>
        private double speed;

        /// <summary>
        /// Активны ли события?
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Инициализирует кликер.
        /// </summary>
        /// <param name="baseDateTime">Базовое дата и время для кликера.</param>
        public void Initialize(DateTime baseDateTime) {
            this.baseDateTime = baseDateTime;
            startDateTime = DateTime.UtcNow;
            IsActive = true;
        }

        /// <summary>
        /// Получает текущее время с учётом множителя.
        /// </summary>
        public DateTime GetDateTime() {
            // E.g. speed 2 and 3 real seconds since start gives base time plus 6 seconds. While
            // paused, startDateTime is MaxValue, so use GetPausedDateTime instead.
            double ticks = (DateTime.UtcNow.Ticks - startDateTime.Ticks) * speed;
            return baseDateTime.AddTicks((long) ticks);
        }

        /// <summary>
        /// Получает базовое время кликера.
        /// </summary>
        public DateTime GetPausedDateTime() {
            return baseDateTime;
        }

        /// <summary>
        /// Получает длину интервала для сна с учётом множителя.
        /// (0, если время уже наступило; -1, если интервал слишком велик)
        /// </summary>
        public int GetSleepTo(DateTime dateTime) {
            // Real time left until the clock reaches dateTime: clock time still ahead divided by
            // speed, minus real time already elapsed, then 10000 ticks per ms. E.g. speed 2,
            // target 10 s past base, 1 s elapsed gives 5000 - 1000 = 4000 ms. Speed must not be
            // zero here.
            double milliseconds = (startDateTime.Ticks - DateTime.UtcNow.Ticks +
                (dateTime.Ticks - baseDateTime.Ticks) / speed) / 10000;
            if (milliseconds < 0) {
                return 0;
            }
            if (milliseconds > Int32.MaxValue) {
                // While paused, startDateTime is MaxValue and the result is huge. A target before
                // the base time is already due (0). Anything else gets -1, meaning no wake-up.
                if (!IsActive && dateTime < baseDateTime) {
                    return 0;
                }
                return -1;
            }
            return (int) milliseconds;
        }

        /// <summary>
        /// Получает или устанавливает множитель скорости относительно реального времени.
        /// </summary>
        public double Speed {
            get { return speed; }
            set {
                if (IsActive) {
                    // Точка отсчёта времени переносится на текущий момент
                    baseDateTime = GetDateTime();
                    startDateTime = DateTime.UtcNow;
                }
                speed = value;
            }
        }

        /// <summary>
        /// Смещает время кликера на указанный интервал.
        /// </summary>
        public void Forward(TimeSpan interval) {
            if (IsActive) {
                // The clock is rebased to now, so the shift adds to the current time and not to
                // the old base.
                baseDateTime = GetDateTime().Add(interval);
                startDateTime = DateTime.UtcNow;
            } else {
                baseDateTime = baseDateTime.Add(interval);
            }
        }

        /// <summary>
        /// Останавливает кликер.
        /// </summary>
        public void Pause() {
            // The current time must be taken before startDateTime becomes MaxValue, since
            // GetDateTime depends on it.
            baseDateTime = GetDateTime();
            startDateTime = DateTime.MaxValue;
            IsActive = false;
        }

        /// <summary>
        /// Продолжает остановленный кликер.
        /// </summary>
        public void Continue() {
            // Resumes from the base time captured by Pause, so paused real time is not counted.
            startDateTime = DateTime.UtcNow;
            IsActive = true;
        }
    }
}
