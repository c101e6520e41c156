using System.Collections.Specialized;
using PellaLor.Enterprise;
using Xunit;

namespace PellaLor.Tests
{
	public class ConfigurationTests
	{
		[Fact]
		public void SectionRoundTrip()
		{
			using (Configuration.Section s = Configuration.GetSection("UnitTest"))
			{
				s.SetString("Name", "x");
				Assert.Equal("x", Configuration.GetSection("UnitTest").GetString("Name"));
			}
		}
	}
}
