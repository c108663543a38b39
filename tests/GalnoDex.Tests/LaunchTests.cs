/*
 * Tests launching a runtime through the RVM, reading runtime manifests, writing the startup
 * manifest, and the Chromium reader's size checks. The constructor points XDG_DATA_HOME at a fresh
 * temporary folder, and Dispose clears the variable and deletes that folder. One launch test links
 * the RVM program into that folder and expects a connection and a written manifest. The other
 * leaves the program out and expects ConnectAsync to fail.
 */
using System.Text;
using GalnoDex.Net.Adapter;
using GalnoDex.Net.Adapter.Api.Chromium;

namespace GalnoDex.Tests;

// L2 (launch through the RVM and port discovery) and L3 (runtime manifests). The RVM stand-in is installed for
// these tests in a LocalApplicationData of their own (XDG_DATA_HOME), where RVMServicesImpl looks for it.
public class LaunchTests : IDisposable
{
	/// <summary>
	/// A fresh temporary folder with a random suffix, made for each test instance.
	/// </summary>
	private readonly DirectoryInfo home = Directory.CreateTempSubdirectory("galnodex-home-");

	public LaunchTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", home.FullName);

	[Fact]
	public async Task LaunchesTheRuntimeThroughTheRvmAndConnectsOnTheReportedPort()
	{
		Directory.CreateDirectory(Path.Combine(home.FullName, "GalnoDex"));
		// A symbolic link puts the GalnoDexRVM program from the output folder under GalnoDex in
		// the data folder, without copying it.
		File.CreateSymbolicLink(Path.Combine(home.FullName, "GalnoDex", "GalnoDexRVM"), Path.Combine(AppContext.BaseDirectory, "GalnoDexRVM"));
		// No port or connect options are set here, so ConnectAsync has to start the RVM and learn
		// the port it reports.
		var runtime = RuntimeFactory.Instance.GetRuntimeInstance(new RuntimeOptions { UUID = "l2-launched" });

		await runtime.ConnectAsync().Within();
		Assert.True(runtime.IsConnected);
		// The launch writes the manifest under manifests, named after the UUID.
		Assert.True(File.Exists(Path.Combine(home.FullName, "GalnoDex", "manifests", "l2-launched.json")));
		await runtime.DisconnectAsync().Within();
	}

	[Fact]
	public async Task AMissingRvmFailsTheConnection()
	{
		var runtime = RuntimeFactory.Instance.GetRuntimeInstance(new RuntimeOptions { UUID = "l2-no-rvm" });
		// With nothing linked into the data folder, ConnectAsync fails with
		// InvalidOperationException.
		var error = await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.ConnectAsync().Within());
		Assert.Contains("Unable to start the RVM", error.Message);
	}

	[Fact]
	public void ManifestsLoadFromAPathAndFromAppJson()
	{
		const string manifest = """
			{ "runtime": { "version": "32.1.2", "arguments": "--security-realm=trading --enable-logging" },
			  "licenseKey": "key-123", "port": 9123 }
			""";
		var path = Path.Combine(home.FullName, "manifest.json");
		File.WriteAllText(path, manifest);
		var appJson = Path.Combine(AppContext.BaseDirectory, "app.json");
		// LoadDefault reads app.json from the output folder, so the same manifest is written there
		// and deleted in finally, where no other test can read it.
		File.WriteAllText(appJson, manifest);
		try
		{
			foreach (var options in new[] { RuntimeOptions.LoadManifest(path), RuntimeOptions.LoadDefault() })
			{
				Assert.Equal("32.1.2", options.Version);
				// The --security-realm flag is taken out of arguments into SecurityRealm, leaving
				// only --enable-logging.
				Assert.Equal("trading", options.SecurityRealm);
				Assert.Equal("--enable-logging", options.Arguments.Trim());
				Assert.Equal("key-123", options.LicenseKey);
				Assert.Equal(9123, options.Port);
			}
		}
		finally
		{
			File.Delete(appJson);
		}
	}

	[Fact]
	public void TheWrittenManifestSplitsTheRealmAndKeepsTheWindowOptions()
	{
		var options = new RuntimeOptions { SecurityRealm = "desk", Arguments = "--a --b" };
		var app = new ApplicationOptions("desk", "desk", "http://localhost/desk.html");
		app.MainWindowOptions!.BackgroundColor = System.Drawing.Color.White;
		app.MainWindowOptions.CornerRoundingWidth = 8;
		app.MainWindowOptions.ResizeRegionSize = 6;
		options.StartupApplicationOptions = app;
		var written = Net.Adapter.Json.JsonUtils.ConvertToJsonString(options.StartupManifest);
		// When written, the realm is put back at the front of arguments as --security-realm=desk.
		Assert.Contains("\"arguments\":\"--security-realm=desk --a --b\"", written);
		Assert.Contains("\"frameConnect\":\"main-window\"", written);
		Assert.Contains("\"backgroundColor\":\"#FFFFFFFF\"", written);
		Assert.Contains("\"cornerRounding\":{\"height\":0,\"width\":8}", written);
		Assert.Contains("\"resizeRegion\":{\"size\":6,\"bottomRightCorner\":4}", written);
		Assert.Equal("http://localhost/desk.html", (string?)app.MainWindowOptions.getJsonCopy()["url"]);

		// The quoted realm is unquoted and the other arguments are rejoined with one space;
		// writing and reading again keeps the realm.
		var quoted = Net.Adapter.Json.JsonUtils.FromString<RuntimeManifest>("""{"arguments":"--x --security-realm=\"my realm\" --y"}""")!;
		Assert.Equal("my realm", quoted.SecurityRealm);
		Assert.Equal("--x --y", quoted.Arguments);
		Assert.Equal("my realm", Net.Adapter.Json.JsonUtils.FromString<RuntimeManifest>(Net.Adapter.Json.JsonUtils.ConvertToJsonString(quoted))!.SecurityRealm);
		// A null arguments value stays null, and arguments without the realm flag leave
		// SecurityRealm null.
		Assert.Null(Net.Adapter.Json.JsonUtils.FromString<RuntimeManifest>("""{"arguments":null}""")!.Arguments);
		Assert.Null(Net.Adapter.Json.JsonUtils.FromString<RuntimeManifest>("""{"arguments":"--x"}""")!.SecurityRealm);
	}

	/// <summary>
	/// Each row gives the header's payload size and content length, the body bytes actually
	/// written, and the exception expected: invalid data for the first two, and end of stream when
	/// only 4 of 8 body bytes exist.
	/// </summary>
	[Theory]
	[InlineData(2u, 0u, 0, typeof(InvalidDataException))]
	[InlineData(12u, 9u, 8, typeof(InvalidDataException))]
	[InlineData(12u, 8u, 4, typeof(EndOfStreamException))]
	public void TheChromiumReaderRefusesBadSizes(uint payloadSize, uint contentLength, int bodyBytes, Type refusal)
	{
		var message = new MemoryStream();
		var writer = new BinaryWriter(message);
		writer.Write(payloadSize);
		writer.Write(0);
		writer.Write(0u);
		writer.Write(0u);
		writer.Write(0u);
		writer.Write(contentLength);
		writer.Write(Encoding.UTF8.GetBytes(new string('x', bodyBytes)));
		// Rewinds so that the reader starts at the header.
		message.Position = 0;
		Assert.Throws(refusal, () => new BinaryReader(message).ReadChromiumMessage());
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
		home.Delete(true);
	}
}
