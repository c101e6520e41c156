using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Mono.Unix;
using Mono.Unix.Native;
using PellaLor.Enterprise.Administration;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.Service
{
	/// <summary>
	/// The service: starts the engine, serves its AdminInterface on the engine port (127.0.0.1)
	/// and runs until SIGINT or SIGTERM, then stops the engine.
	/// </summary>
	class Program
	{
		static void Main()
		{
			Engine engine = new Engine();
			engine.Start();

			// Named, since the mail-server module registers a TCP channel of its own.
			Hashtable properties = new Hashtable();
			properties[ "name" ] = "PellaLorEngine";
			properties[ "port" ] = Configuration.EnginePort;
			properties[ "bindTo" ] = "127.0.0.1";
			ChannelServices.RegisterChannel( new TcpChannel( properties, null, null ), false );
			AdminInterface admin = new AdminInterface();
			((IWebAdmin)admin).PellaLorEngine = engine;
			RemotingServices.Marshal( admin, "AdminInterface" );

			UnixSignal.WaitAny( new UnixSignal[] { new UnixSignal( Signum.SIGINT ), new UnixSignal( Signum.SIGTERM ) } );
			engine.Stop();
			// The client message queue's workers are foreground threads that never end, and
			// Mono's Environment.Exit hangs on threads waiting in Monitor.Wait: end the process here.
			Syscall._exit( 0 );
		}
	}
}
