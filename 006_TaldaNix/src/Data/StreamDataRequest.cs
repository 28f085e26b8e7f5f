using System;

namespace TaldaNix.Data {
    /// <summary>
    /// Запрос потоковых данных о финансовом инструменте.
    /// </summary>
    public class StreamDataRequest {
        /// <summary>Тип запроса.</summary>
        public readonly StreamDataRequestType Type;
        
        /// <summary>Финансовый инструмент.</summary>
        public readonly Security Security;

        /// <summary>
        /// Создает новый экземпляр запроса с указанными типом и
        /// финансовым инструментом.
        /// </summary>
        /// <param name="type">Тип запроса.</param>
        /// <param name="security">Финансовый инструмент.</param>
        /// <exception cref="ArgumentNullException">
        /// Параметр <paramref name="security"/> содержит пустую ссылку.
        /// </exception>
        public StreamDataRequest(StreamDataRequestType type, Security security) {
            // Type is not checked, and None is accepted, as the shared Empty request uses it.
            // PutData and PutStatus discard their input here, so a request that delivers data must
            // override them.
            Type = type;
            // Every instance, Empty included, has a non-null Security; a null argument throws.
            Security = security ?? throw new ArgumentNullException(nameof(security));
        }

        /// <summary>
        /// Помещает потоковые данные в выходную очередь.
        /// </summary>
        /// <param name="data">Потоковые данные.</param>
        public virtual void PutData(StreamData data) {
        }

        /// <summary>
        /// Помещает сообщение о состоянии в выходную очередь.
        /// </summary>
        /// <param name="type">Тип состояния.</param>
        /// <param name="text">Сообщение.</param>
        public virtual void PutStatus(StatusType type, string text) {
        }

        /// <summary>
        /// Пустой запрос потоковых данных. Тип: 
        /// <see cref="StreamDataRequestType.None"/>, инструмент:
        /// <see cref="TaldaNix.Security.Empty"/>.
        /// </summary>
        public static readonly StreamDataRequest Empty = new(StreamDataRequestType.None, TaldaNix.Security.Empty);
    }
}
