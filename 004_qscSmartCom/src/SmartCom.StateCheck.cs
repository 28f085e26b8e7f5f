using System;
using System.Runtime.InteropServices;
using System.Threading;
using SmartCOM3Lib;

namespace qsc.SmartCom
{
	internal static partial class SmartCom
	{
		/// <summary>Проверка состояния соединения (вызывается циклом менеджера подключения)</summary>
		static void OnStateCheck()
		{
			try
			{
				if(Server == null)
				{
					var server = new StServerClass();
					server.Connected += Server_Connected;
					server.Disconnected += Server_Disconnected;
					Server = server;
				}
				// A new attempt starts only when no link is up and none is on its way; its outcome
				// comes back as the Connected or Disconnected event.
				if(!isConnected && !tryingConnect)
				{
					var srv = new SCServer(settings.Server);
					tryingConnect = true;
					Server.connect(srv.Address, srv.Port, settings.Login, settings.Password);
				}
			}
			catch(COMException e) when(e.ErrorCode == classNotReg)
			{
				cmgr.FatalError("SmartCOM не установлен");
			}
			catch(Exception e)
			{
				tryingConnect = false;
				ForceDisconnect(e.Message);
			}
		}

		/// <summary>Отключение от сервера по останову цикла менеджера подключения</summary>
		static void OnStopped()
		{
			var server = Server;
			if(server == null) return;
			try
			{
				// An attempt still on its way is dropped without waiting for its outcome.
				if(!isConnected)
				{
					server.Connected -= Server_Connected;
					server.Disconnected -= Server_Disconnected;
				}
				if(isConnected || tryingConnect)
					server.disconnect();
				// An established link is waited for until the server reports it closed.
				for(int t = 0; isConnected && t < disconnectTimeout; t += 50)
					Thread.Sleep(50);
				if(isConnected)
					ForceDisconnect("SmartCOM не ответил на отключение от сервера");
				server.Connected -= Server_Connected;
				server.Disconnected -= Server_Disconnected;
			}
			catch(Exception e) { ForceDisconnect(e.Message); }
			Server = null;
			tryingConnect = false;
		}
	}
}
