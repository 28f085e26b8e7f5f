using System;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
	// Класс, объединяющий общую механику работы с CGate
	// для коннекторов с разнонаправленными потоками данных

	internal abstract class P2Publisher : P2Connection
	{
		protected readonly object connectionLock = new object();

		protected Publisher Publisher { get; private set; }

		/// <summary>
		/// Reopens the connection, then the publisher, then the listener, each only once the level
		/// above it is ACTIVE, so a listener is never opened on a dead publisher. Every step runs
		/// under connectionLock, shared with callers that post messages.
		/// </summary>
		protected override void ConnectionProcessLoop(Connection conn)
		{
			Publisher = CreatePublisher(conn, PubSettings);
			if (Publisher == null) return;

			var lsn = CreateListener(conn, LsnSettings, LsnMsgHandler);
			var wait = ProcessInterval;

			if (lsn != null)
			{
				while (IsStarted)
				{
					try
					{
						// Any exception falls to the outer loop, which logs it, waits and
						// re-enters while IsStarted still holds.
						while (IsWorking(wait))
						{
							lock (connectionLock)
							{
								var state = conn.State;

								switch (state)
								{
									case State.Closed:
										conn.Open();
										break;

									// An object in ERROR is closed here and reopened from CLOSED
									// on a later pass; the delay keeps a failing gateway from
									// being retried in a tight loop.
									case State.Error:
										conn.Close();
										DelayNextIteration();
										break;

									case State.Opening:
										ProcessMessages(conn, 0);
										break;

									case State.Active:
										ProcessMessages(conn, 0);

										switch (Publisher.State)
										{
											case State.Closed:
												Publisher.Open();
												break;

											case State.Error:
												Publisher.Close();
												DelayNextIteration();
												break;

											case State.Active:
												switch (lsn.State)
												{
													case State.Closed:
														lsn.Open();
														break;

													case State.Error:
														lsn.Close();
														DelayNextIteration();
														break;
												}
												break;
										}
										break;

									default:
										OnError("Неизвестный статус соединения: " + state);
										DelayNextIteration();
										break;
								}
							}
						}
					}
					catch (Exception ex)
					{
						OnException("Ошибка соединения", ex);
						DelayNextIteration();
					}
				}
				// The listener is released before the publisher, the reverse of the order they
				// were created in.
				KillListener(lsn);
			}
			KillPublisher(Publisher);
		}

		protected abstract string LsnSettings { get; }
		protected abstract Listener.MessageHandler LsnMsgHandler { get; }
		protected abstract string PubSettings { get; }
		protected abstract int ProcessInterval { get; }
	}
}
