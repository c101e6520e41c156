using System;
using System.IO;
using System.Linq;
using PostInstallation;
using Xunit;

namespace PellaLor.Tests
{
	public class PostInstallationTests
	{
		[Fact]
		public void GroupAndDomainsComeFromThisMachine()
		{
			InstallHelperProxy helper = new InstallHelperProxy();
			string group = helper.GetAdministratorsGroupName();
			Assert.Contains(File.ReadAllLines("/etc/group"), l => l.StartsWith(group + ":"));
			Assert.Contains(Environment.MachineName, helper.GetDomainList());
		}

		[Fact]
		public void CreateUserRecordsTheAccount()
		{
			// A new empty folder each run, so accounts.txt holds only this run's entries.
			string store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(store);
			Environment.SetEnvironmentVariable("SFINSTALLH_STORE", store);
			string answer = new InstallHelperProxy().CreateUser("svc", "pw", "dom");
			Assert.Equal("dom\\svc", answer);
			Assert.Contains(answer, File.ReadAllLines(Path.Combine(store, "accounts.txt")));
		}
	}
}
