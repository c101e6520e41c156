/*
 * Exposes a MarshalByRefObject for .NET remoting whose only method ignores its argument and always
 * returns 4.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.MailServer
{
	public class ExchangeServerRemoting:MarshalByRefObject
	{
		public ExchangeServerRemoting()		{}
		public int ProcessMessageItem(ProcessingMessage message)
		{
			return 4;
		}
	}
}
