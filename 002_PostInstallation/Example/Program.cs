using System;
using PostInstallation;

// What the installer does with the library: asks the helper for the administrators group and the
// domain list, then creates the service account in the first domain.
// Usage: PostInstallation.Example.exe [account [password]]
class Program
{
	static void Main(string[] args)
	{
		InstallHelperProxy helper = new InstallHelperProxy();
		string[] domains = helper.GetDomainList();
		Console.WriteLine("Administrators group: " + helper.GetAdministratorsGroupName());
		Console.WriteLine("Domains: " + string.Join(", ", domains));
		Console.WriteLine("Service account: " + helper.CreateUser(args.Length > 0 ? args[0] : "SecurityService", args.Length > 1 ? args[1] : Guid.NewGuid().ToString("N"), domains[0]));
	}
}
