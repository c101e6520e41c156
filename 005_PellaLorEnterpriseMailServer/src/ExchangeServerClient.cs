using System;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Diagnostics;

namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// A client handle to the remoted interface in the PellaLorExServer class.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class ExchangeServerClient : IDisposable, IExchangeServer
	{
		/// <summary>
		/// Null means not connected. Only HookServer sets it, and ReleaseServer clears it.
		/// </summary>
		IExchangeServer _serverHandle= null;
		ProcessMessageDelegate _delegate= null;
		ProcessTimerDelegate _timerDelegate= null;
		ProcessClientMessageDelegate _clientDelegate= null;

		/// <summary>
		/// Constructor.
		/// </summary>
		public ExchangeServerClient()
		{
		}

		void HookServer()
		{
			// Locking on the type object makes all instances share one lock. The handle is checked
			// again inside it, so concurrent callers connect only once.
			lock(typeof(ExchangeServerClient))
			{
				if (null == _serverHandle)
				{
					// The endpoint is fixed: this machine, TCP port 2410.
					IExchangeServer serverHandle= (IExchangeServer)Activator.GetObject(typeof(IExchangeServer),
						"tcp://"+Environment.MachineName+":2410/PellaLorExServer");
					if (null == serverHandle)
					{
						throw new ApplicationException("Unable to connect to PellaLor Exchange Server Module");
					}

					_delegate= new ProcessMessageDelegate(serverHandle.ProcessMessage);
					_timerDelegate= new ProcessTimerDelegate(serverHandle.ProcessTimer);
					_clientDelegate= new ProcessClientMessageDelegate(serverHandle.ProcessClientMessage);
					// Set last: the callers check it without the lock before using the delegates.
					_serverHandle= serverHandle;
				}
			}
		}

		void ReleaseServer()
		{
			lock(typeof(ExchangeServerClient))
			{
				_serverHandle= null;
			}
		}

		/// <summary>
		/// Informs the PellaLorExServer that a new message has arrived in Exchange.
		/// </summary>
		/// <param name="messageUri">The URI of the message, should typically be in the format
		/// message://servername/private or messages://servername/public or store/relative/</param>
		public void ProcessMessage(string messageUri)
		{
			try
			{
				// Read without the lock; HookServer repeats the check under it.
				if (null == _serverHandle)
				{
					HookServer();
				}

				try
				{
					// No callback is given and EndInvoke is never called. Only errors raised while
					// starting the call are logged here, not the outcome of ProcessMessage on the
					// server.
					_delegate.BeginInvoke(messageUri, null, null);
				}
				catch (System.Exception ex)
				{
					EventLog.WriteEntry("PellaLor", ex.ToString(), EventLogEntryType.Error, 1010, 1);
				}
				return;
			}
			catch (SocketException)
			{
				// Too bad, we can't help you if we can't find the server
				EventLog.WriteEntry("PellaLor", "Unable to connect to the PellaLor service, ensure PellaLor is running",
					EventLogEntryType.Error, 1401, 1);
				// Clearing the handle makes the next call reconnect.
				ReleaseServer();
			}
		}

		/// <summary>
		/// Informs the PellaLorExServer that an event from our timer has arrived in Exchange.
		/// </summary>
		/// <param name="timerUri">The URI of the message.</param>
		public void ProcessTimer(string timerUri)
		{
			try
			{
				if (null == _serverHandle)
				{
					HookServer();
				}

				_timerDelegate.BeginInvoke(timerUri, null, null);
				return;
			}
			catch (SocketException)
			{
				// Too bad, we can't help you if we can't find the server
				EventLog.WriteEntry("PellaLor", "Unable to connect to the PellaLor service, ensure PellaLor is running",
					EventLogEntryType.Error, 1401, 1);
				ReleaseServer();
			}
		}

		/// <summary>
		/// Informs the PellaLorExServer that changes have been made to a certain folder in Exchange.
		/// </summary>
		/// <param name="messageUri">The URI of the message, should typically be in the format
		/// message://servername/private or messages://servername/public or store/relative/</param>
		/// <param name="flags">Flags indicating the change</param>
		public void ProcessClientMessage(string messageUri, int flags)
		{
			try
			{
				if (null == _serverHandle)
				{
					HookServer();
				}

				_clientDelegate.BeginInvoke(messageUri, flags, null, null);
				return;
			}
			catch (SocketException)
			{
				// Too bad, we can't help you if we can't find the server
				EventLog.WriteEntry("PellaLor", "Unable to connect to the PellaLor service, ensure PellaLor is running",
					EventLogEntryType.Error, 1401, 1);
				ReleaseServer();
			}
		}

		/// <summary>
		/// Cleanup console and other relevant resources
		/// </summary>
		public void Dispose()
		{
			// Only drops the handle. The next call on this object would reconnect.
			ReleaseServer();
		}
	}

	[System.Runtime.InteropServices.ComVisible(false)]
	internal delegate void ProcessMessageDelegate(string messageUri);
	[System.Runtime.InteropServices.ComVisible(false)]
	internal delegate void ProcessTimerDelegate(string timerUri);
	[System.Runtime.InteropServices.ComVisible(false)]
	internal delegate void ProcessClientMessageDelegate(string messageUri, int flags);
}
