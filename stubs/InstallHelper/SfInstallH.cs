// Stand-in for the installer's COM helper "PellaLor.SfInstallH", a piece of the Windows host that
// answers about local groups and domains and creates accounts. Only the members InstallHelperProxy
// calls, each reachable through InvokeMember with BindingFlags.GetProperty.
// The administrators group is the one whose members run anything as root through sudo: 'sudo' on
// Debian, 'wheel' on other Linux systems; the root group holds no users, so it is not the answer.
// Accounts are recorded, one "domain\user" a line, in accounts.txt in the folder SFINSTALLH_STORE
// names, else in the app folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PellaLor.Stubs
{
	[ProgId("PellaLor.SfInstallH")]
	public class SfInstallH
	{
		public string AdministratorsGroupName
		{
			get { return File.ReadAllLines("/etc/group").Select(l => l.Split(':')[0]).First(n => n == "sudo" || n == "wheel"); }
		}

		// The machine itself (its local accounts) and, when the host name is fully qualified, its DNS domain.
		public string[] GetDomainList
		{
			get
			{
				string fqdn = Dns.GetHostEntry(Dns.GetHostName()).HostName;
				int dot = fqdn.IndexOf('.');
				return dot < 0 ? new string[] { Environment.MachineName } : new string[] { Environment.MachineName, fqdn.Substring(dot + 1) };
			}
		}

		// An indexer named CreateUser: a property with three arguments, as the proxy calls it.
		// The password is not kept. The answer is the account's name, domain\user.
		[IndexerName("CreateUser")]
		public string this[string username, string password, string domain]
		{
			get
			{
				string account = domain + "\\" + username;
				File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("SFINSTALLH_STORE") ?? AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"), account + Environment.NewLine);
				return account;
			}
		}
	}
}
