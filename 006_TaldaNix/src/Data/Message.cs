/*
 * Carries one text message with its own time and type. The base receive time is always
 * DateTime.MinValue, so only DateTime here dates the message.
 */
using System;

namespace TaldaNix.Data {
    // Текстовое информационное сообщение
    internal sealed class Message : StreamData {
        // Время
        public readonly DateTime DateTime;
        // Тип
        public readonly MessageType Type;
        // Текст
        public readonly String Text;

        // Конструктор
        public Message(StreamDataRequest request, DateTime dateTime, 
                MessageType type, string text) 
                : base(request, DateTime.MinValue) {
            this.DateTime = dateTime;
            this.Type = type;
            this.Text = text;
        }
    }
}
