using System;
using TaldaNix;
using TaldaNix.Data;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2.Indices
{ 
    // Поставщик данных по индексам:
    // В качестве ключа будем использовать делегирование базовому классу хеша от названия индекса.
    // Данные получаем не в виде котировок, а только как "тики" Deal:
    // сами по себе индексы не торгуются.
    internal sealed class IdxProvider : StmProvider
    {
        private const string msgName = "rts_index";

        private const string fnName = "name";
        private const string fnMoment = "moment";
        private const string fnValue = "value";


        // Номера полей сообщений потоковых таблиц:
        private int fName;
        private int fMoment;
        private int fValue;

        // Конструктор:
        public IdxProvider(Plaza2 plaza2) : base(plaza2) { }


        // Старт обработки потока данных:
        protected override void Start() 
        { 
            Start(Plaza2, "IdxTicks", "RTS_INDEX_REPL", true); 
        }


        // Делегирование базовому классу по формированию ключа хэширования:
        protected override int GetKey(Security security)
        {
            // Must equal the key built from the trimmed index name in OnStreamData, or ticks are
            // never matched.
            return security.Ticker.GetHashCode(); // индекс обозначается названием
        }


        protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
        {
            // Сброс значений индексов:
            fName = -1;
            fMoment = -1;
            fValue = -1;

            if(schemeDesc != null)
            { // Перебираем все схемы данного потока и проверяем код схемы на пригодность к работе:
                foreach(ru.micexrts.cgate.MessageDesc md in schemeDesc.Messages)
                {
                    // Any message other than rts_index in the scheme rejects the stream.
                    if(md.Name != msgName) return false;
                    // Перебор полей:
                    for(int i = 0; i < md.Fields.Length; i++)
                    {
                        switch(md.Fields[i].Name)
                        {
                            case fnName: fName = i; break;
                            case fnMoment: fMoment = i; break;
                            case fnValue: fValue = i; break;
                        }
                    }
                }
            }

            return (fName != -1) && (fMoment != -1) && (fValue != -1);
        }


        // Пришло сообщение потоковой таблицы:
        protected override void OnStreamData(StreamDataMessage msg)
        { // Обработка пришедших данных по индексам:

            // Ключ хэширования:
            int key = msg.Fields[fName].asString().Trim().GetHashCode();

            // если инструмент из нашего кэша, строим его тик
            RequestBundle r;
			if(Requests.TryGetValue(key, out r))
			{
                // Each index update becomes a Deal tick with no id, volume or side; only its time
                // and value carry data.
                Deal tick = new Deal(r.Request,                          // запрос, которому принадлежат свечки 
                    DateTime.UtcNow,                               // время получения нашего сообщения
                    msg.Fields[fMoment].asDateTime(), // MSK
                    0,                               // id сделки -- отсутствует.
                    r.Request.Security.GetTicks(msg.Fields[fValue].asDouble()),    // цена сделки
                    0,                             // объем
                    DealType.Unknown,                          // направление сделки -- такового нет.
                    0);                            // код сессии


				// Проверяем и добавляем:
				tick.CheckAndPut();
			}
		}
    }
}
