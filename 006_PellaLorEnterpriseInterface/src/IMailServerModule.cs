/*
 * Contract for a mail server plug-in: it is handed the engine, reads and writes per-user filter
 * properties as string dictionaries, and blocks messages passed by reference.
 */
using System.Collections.Specialized;

namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for MailServerModule.
	/// </summary>
	public interface IMailServerModule : IModule
	{
		IEngine PellaLorEngine { set; }

		void UpdateUserState(IUser user);

		StringDictionary GetFilterProperties(string filterName, IUser user);
		void SetFilterProperties(string filterName, IUser user, StringDictionary properties);

		void BlockMessage(ref IMailMessage message);
	}
}
