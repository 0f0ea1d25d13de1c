using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvoNia.Tests
{
	/// <summary>
	/// The updater's jobs, through frmUpdater as Updater.Main joins it.
	/// </summary>
	public class UpdaterTests
	{
		[Fact]
		public void Arguments_AreReadByNameInEitherForm()
		{
			CommandLine.Arguments args = new CommandLine.Arguments(new string[] { "/Download:http://host:8080/u.zip", "-Path=C:\\App", "/AutoDetect", "/proxyhost:proxy" });
			Assert.Equal("http://host:8080/u.zip", args["Download"]);
			Assert.Equal("C:\\App", args["path"]);
			Assert.Equal("", args["AutoDetect"]);
			Assert.Equal("proxy", args["ProxyHost"]);
			Assert.False(args.ContainsKey("Executable"));
		}
	}
}
