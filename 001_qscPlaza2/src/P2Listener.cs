/*
 * Extends the connection thread with one replication listener. Start stores the listener settings
 * and launches the connection under the scheme name. The loop then keeps both the connection and
 * the listener open until Stop: whichever is closed is reopened, and whichever is in error is
 * closed with a pause. The virtual hooks have empty defaults, and OnOpen rejects every scheme
 * unless overridden.
 */
using System;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
	abstract partial class P2Listener : P2Connection
	{
		const uint msgProcessTimeout = 100;

		string lsnCreateSettings;
		string lsnOpenSettings;
		bool isSchemeOk;

		protected abstract void OnConnected(string text);
		protected abstract void OnDisconnected(string text);

		protected void Start(Plaza2 plaza2, string scheme, string p2repl, bool onlineMode)
		{
			if (!IsStarted)
			{
				lsnCreateSettings =
					"p2repl://" + p2repl + ";scheme=|FILE|" + Plaza2.SchemeFilePath +
					"|" + scheme;
				lsnOpenSettings = onlineMode ? "mode=online" : null;
				Start(plaza2.Protocol, plaza2.Address, plaza2.Settings.AppNamePrefix,
					scheme, plaza2.Settings.AuxParameters);
			}
		}

		protected sealed override void ConnectionProcessLoop(Connection conn)
		{
			var lsn = CreateListener(conn, lsnCreateSettings, MessageHandler);
			if (lsn != null)
			{
				// The outer loop restarts the inner one after an exception, so a failure costs one
				// pause instead of ending the thread.
				while (IsStarted)
				{
					try
					{
						while (IsWorking())
						{
							var cs = conn.State;
							switch (cs)
							{
								case State.Closed:
									conn.Open();
									break;

								case State.Error:
									conn.Close();
									DelayNextIteration();
									break;

								case State.Opening:
									ProcessMessages(conn, msgProcessTimeout);
									break;

								case State.Active:
									ProcessMessages(conn, msgProcessTimeout);

									// The listener is opened or repaired only while the connection
									// is active.
									switch (lsn.State)
									{
										case State.Closed:
											lsn.Open(lsnOpenSettings);
											break;

										case State.Error:
											lsn.Close();
											DelayNextIteration();
											break;
									}
									break;

								default:
									OnError(@"Неизвестный статус соединения: " + cs);
									DelayNextIteration();
									break;
							}
						}
					}
					catch (Exception ex)
					{
						OnException(@"Ошибка соединения", ex);
						DelayNextIteration();
					}
				}
				// The listener outlives individual reconnects and is disposed only once the
				// connection is stopping.
				KillListener(lsn);
			}
		}

		protected virtual bool OnOpen(SchemeDesc schemeDesc)
		{
			return false;
		}

		protected virtual void OnTnCommit()
		{
		}

		protected virtual void OnStreamData(StreamDataMessage msg)
		{
		}

		protected virtual void OnOnline()
		{
		}

		protected virtual void OnReplLifeNum()
		{
		}

		protected virtual void OnMsgData(DataMessage msg)
		{
		}

		protected virtual void OnReplyTimeout(P2MQTimeOutMessage msg)
		{
		}
	}
}
