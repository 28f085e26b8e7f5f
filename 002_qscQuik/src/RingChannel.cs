using System.Threading;

namespace qsc.Quik
{
	// Поставщик потоковой информации, использующий кольцевой буфер
	internal abstract class RingChannel : StmChannel
	{
		private readonly int itemSize;

		protected RingChannel(AgentManager amgr, int request, int itemSize)
			: base(amgr, request)
		{
			this.itemSize = itemSize;
		}

		// При наличии метода этого вида, в производном классе отпадает
		// необходимость переопределять ProcessLoop - достаточно
		// определить только метод ReadItem.
		protected abstract void ReadItem(ShMemory mem);

		// Читает элементы, индексы которых - от start до (stop-1)
		private void ReadItems(ShMemory mem, int start, int stop)
		{
			// Устанавливаем указатель чтения
			mem.Offset = 2 * sizeof(int) + itemSize * start;

			// Items follow an 8-byte header (running total, next write index) at a fixed itemSize
			// stride.
			for (int i = start; i < stop; i++)
			{
				ReadItem(mem);
			}
		}

		// В производном классе определяем только метод ReadItem, осуществляющий
		// чтение одного элемента из общей памяти. Методы ниже сделают все необходимое.
		protected override void ProcessLoop(LckMemory mem)
		{
			// count mirrors the agent's running total of written items. The first value read
			// becomes the baseline, so items already in the buffer before connecting are not
			// delivered.
			int count = 0;

			// Начинаем с опроса связи
			while (IsLinked)
			{
				if (mem.Mutex.WaitOne(StateCheckInterval))
				{
					count = mem.Accessor.ReadInt32(0);
					mem.Mutex.ReleaseMutex();
					break;
				}
			}

			// Waiting on both handles together means the header and items are read only while this
			// side holds the mutex after an update.
			WaitHandle[] waitHandles = new WaitHandle[] { DataUpdated, mem.Mutex };

			// Опрос данных
			while (IsLinked)
			{
				if (WaitHandle.WaitAll(waitHandles, StateCheckInterval))
				{
					int cur = mem.Accessor.ReadInt32(0);
					int start = mem.Accessor.ReadInt32(sizeof(int));

					// dif is the number of items written since the last pass. More than Size means
					// the oldest were overwritten: with Size 100 and dif 130, 30 are reported lost
					// and the last 100 are read.
					int dif = cur - count;
					if (dif > Size)
					{
						PutError("Количество потерянных записей: " + (dif - Size));
						dif = Size;
					}

					// A negative idx means the new items wrap around: Size 100, start 5 and dif 10
					// give idx -5, so items 95..99 are read, then 0..4.
					int idx = start - dif;
					if (idx < 0)
					{
						ReadItems(mem, idx + Size, Size);
						ReadItems(mem, 0, start);
					}
					else
					{
						ReadItems(mem, idx, start);
					}
					mem.Mutex.ReleaseMutex();
					count = cur;
				}
			}
		}
	}
}
