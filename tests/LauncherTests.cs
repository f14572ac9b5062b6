/*
 * Drives the launcher's main window headlessly through its licence-check, key-removal and launch
 * flows, with an in-process HTTP listener playing the licence server and an rclone HTTP server
 * serving game files. Each test runs in a fresh temporary working directory and points the
 * launcher at these servers through environment variables set before any window is built. Tests
 * run one at a time because they share the process's current directory, PATH and environment.
 * Helpers pump the UI dispatcher while they poll, so work the window posts back to the UI thread
 * can finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SyleLio.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleLio.Tests;

public class TestApp
{
	/// <summary>
	/// The assembly attribute above uses this builder, so every AvaloniaFact runs the real App on a
	/// headless platform with no display.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

// Stands for the licence server: answers every request with Body (HTTP 500 when it is null) and records the paths asked for.
sealed class Responder : IDisposable
{
	private readonly HttpListener _listener = new();
	public readonly List<string> Paths = new();
	public readonly string Url = "http://127.0.0.1:" + LauncherTests.FreePort();
	public string Body = "null";

	public Responder()
	{
		// HttpListener needs prefixes that end in '/', and Url is kept without one so tests can
		// append paths to it.
		_listener.Prefixes.Add(Url + "/");
		_listener.Start();
		// The loop runs on the thread pool; once Dispose closes the listener, the pending
		// GetContextAsync throws and the loop ends.
		Task.Run(async () =>
		{
			while(_listener.IsListening){
				var context = await _listener.GetContextAsync();
				// The lock is needed because requests are recorded off the test thread.
				lock(Paths) Paths.Add(context.Request.RawUrl);
				// Body is read once per request, so the status and the content always agree: a
				// null Body gives HTTP 500 with an empty body.
				var body = Body;
				context.Response.StatusCode = body is null ? 500 : 200;
				await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? ""));
				context.Response.Close();
			}
		});
	}

	public void Dispose() => _listener.Close();
}

public class LauncherTests : IDisposable
{
	/// <summary>
	/// PATH is saved because some tests overwrite it, and Dispose puts it back.
	/// </summary>
	private readonly string _path = Environment.GetEnvironmentVariable("PATH");
	private readonly Responder _license = new();
	private Process _files;

	public LauncherTests()
	{
		// xUnit builds one instance per test, so key.conf, game.log, config and any downloaded
		// rclone land in a new directory each time.
		Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
		// This must be set before a MainWindow is created.
		Environment.SetEnvironmentVariable("SYLELIO_LICENSE_URL", _license.Url);
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("PATH", _path);
		_license.Dispose();
		// _files stays null in tests that never call ServeFiles.
		_files?.Kill();
	}

	internal static int FreePort()
	{
		// Port 0 makes the OS pick an unused port, and the listener is stopped so the caller can
		// bind that port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// Polls every 20 ms for up to two minutes, running queued UI jobs on each pass; the final
	/// assert checks again, so a timeout fails the test.
	/// </summary>
	private static void Until(Func<bool> done)
	{
		var end = DateTime.Now.AddMinutes(2);
		while(!done() && DateTime.Now < end){
			Dispatcher.UIThread.RunJobs();
			Thread.Sleep(20);
		}
		Assert.True(done());
	}

	private static T Find<T>(Window window, string name) where T : Control => window.FindControl<T>(name);
	private static string Label(Window window) => (string)Find<Label>(window, "LabelLicenseKey").Content;
	private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
	/// <summary>
	/// The key argument goes into the keys array verbatim, so callers pass a JSON object; leaving
	/// it empty gives "keys":[].
	/// </summary>
	private static string Product(string start, string expiry, string key = "") => $"{{\"name\":\"MelmeTo 2\",\"startDateTime\":\"{start}\",\"expiryDateTime\":\"{expiry}\",\"keys\":[{key}]}}";

	// A window over a key.conf holding K1: the stand-in licence server refuses it, so it waits for that refusal.
	private MainWindow Open()
	{
		File.WriteAllText("key.conf", "K1");
		var window = new MainWindow();
		window.Show();
		Until(() => Label(window) == "This key is invalid.");
		return window;
	}

	// Begins behind the licence check: the state that activation leaves.
	private MainWindow Behind()
	{
		var window = Open();
		// The licence server never accepts a key, so this sets the controls directly instead of
		// going through activation.
		Find<Button>(window, "ButtonLaunch").IsEnabled     = true;
		Find<Button>(window, "ButtonLicenseKey").Content = "Remove License Key";
		return window;
	}

	private void ServeFiles()
	{
		// Walks up from the test binaries' folder until it reaches one that contains a stubs
		// directory.
		var stubs = AppContext.BaseDirectory;
		while(!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
		var port = FreePort();
		_files = Process.Start("rclone", $"serve http \"{stubs}/stubs/files\" --addr 127.0.0.1:{port} --copy-links");
		Environment.SetEnvironmentVariable("SYLELIO_FILES_URL", $"http://127.0.0.1:{port}");
		// This path points into the test's temporary directory, and LaunchSyncsAndStartsTheGame
		// later reads that file.
		Environment.SetEnvironmentVariable("RCLONE_CONFIG", Path.GetFullPath("config/rclone.conf"));
		// Waits until the server accepts TCP connections, so the launch does not run before rclone
		// is listening.
		Until(() => {
			try{
				using var client = new TcpClient("127.0.0.1", port);
				return true;
			}catch(SocketException){
				return false;
			}
		});
	}

	// Clicks Launch and waits until the launch is done; returns the game stand-in's process id.
	private static string LaunchGame(Window window)
	{
		var launch = Find<Button>(window, "ButtonLaunch");
		// The old log is deleted so the wait cannot pass on an earlier launch's output.
		File.Delete("game.log");
		Click(launch);
		// The launch counts as finished once Launch is enabled again and the log ends with a
		// newline. The log holds the process id first and ends with the arguments.
		Until(() => launch.IsEnabled && File.Exists("game.log") && File.ReadAllText("game.log").EndsWith('\n'));
		var log = File.ReadAllText("game.log").Trim();
		Assert.EndsWith(" -license K1", log);
		return log.Split(' ')[0];
	}

	[AvaloniaFact]
	public void StartShowsAnEmptyKeyAndADisabledLaunch()
	{
		var window = new MainWindow();
		window.Show();
		// A fresh directory has no key.conf, so a single pass of UI jobs is enough to show the
		// opening state.
		Dispatcher.UIThread.RunJobs();
		Assert.True(string.IsNullOrEmpty(Find<TextBox>(window, "TextBoxLicenseKey").Text));
		Assert.Equal("Activate License Key", Find<Button>(window, "ButtonLicenseKey").Content);
		Assert.Equal("Welcome!", Label(window));
		Assert.False(Find<Button>(window, "ButtonLaunch").IsEnabled);
	}

	[AvaloniaFact]
	public void ActivateShowsWhyTheKeyIsRefused()
	{
		var window = new MainWindow();
		window.Show();
		Find<TextBox>(window, "TextBoxLicenseKey").Text = "K1";
		string Activate(){
			// The label is cleared so the wait below only ends on the message produced by this
			// click.
			Find<Label>(window, "LabelLicenseKey").Content = null;
			Click(Find<Button>(window, "ButtonLicenseKey"));
			Until(() => Label(window) is not null);
			Assert.False(Find<Button>(window, "ButtonLaunch").IsEnabled);
			Assert.False(File.Exists("key.conf"));
			return Label(window);
		}

		// The last case has valid dates but no keys, so it is reported as invalid, just like a
		// null reply.
		var cases = new[]{
			("null", "This key is invalid."),
			("{\"name\":\"Other\"}", "This key is not for this product."),
			(Product("2099-01-01", "2099-12-31"), "This product can not be used yet."),
			(Product("2000-01-01", "2000-12-31"), "This products license expired."),
			(Product("2000-01-01", "2099-12-31", "{\"value\":\"K1\",\"hardwareId\":\"elsewhere\"}"), "This key is already activated on a different device."),
			(Product("2000-01-01", "2099-12-31"), "This key is invalid."),
		};
		foreach(var (body, message) in cases){
			_license.Body = body;
			Assert.Equal(message, Activate());
		}
		// Each case sends one request, and every request names the key and this machine.
		Assert.All(_license.Paths, path => Assert.Equal("/license/K1/" + Environment.MachineName, path));
		// With the listener closed the request cannot connect, so the launcher shows its generic
		// failure message.
		_license.Dispose();
		Assert.Equal("Something did not work.", Activate());
	}

	[AvaloniaFact]
	public void ResumeAsksAboutTheStoredKey()
	{
		var window = Open();
		Assert.Equal("K1", Find<TextBox>(window, "TextBoxLicenseKey").Text);
		// Opening the window with a stored key sends exactly one request.
		Assert.Equal("/license/K1/" + Environment.MachineName, _license.Paths.Single());
		Assert.False(Find<Button>(window, "ButtonLaunch").IsEnabled);
	}

	[AvaloniaFact]
	public void RemoveDeletesTheStoredKey()
	{
		var window = Behind();
		var button = Find<Button>(window, "ButtonLicenseKey");
		// A null Body makes the server answer with HTTP 500, so the removal fails and key.conf
		// stays in place.
		_license.Body = null;
		Click(button);
		Until(() => Label(window) == "Something did not work.");
		Assert.True(File.Exists("key.conf"));

		_license.Body = Product("2000-01-01", "2099-12-31");
		Click(button);
		Until(() => Label(window) == "The license key was removed.");
		Assert.Equal("/remove/K1", _license.Paths.Last());
		Assert.False(Find<Button>(window, "ButtonLaunch").IsEnabled);
		Assert.Equal("Activate License Key", button.Content);
		Assert.False(File.Exists("key.conf"));
	}

	[AvaloniaFact]
	public void LaunchSyncsAndStartsTheGame()
	{
		ServeFiles();
		var window = Behind();
		var first = LaunchGame(window);
		foreach(var file in new[]{ "WP2.x86_64", "WP2_Data/StreamingAssets/FBX2glTF/FBX2glTF-linux-x86_64", "WP2_Data/StreamingAssets/IfcConvert" })
			Assert.True(File.GetUnixFileMode("MelmeTo/" + file).HasFlag(UnixFileMode.UserExecute), file);

		// The second launch must end the first game process; its /proc entry disappears when it
		// exits.
		LaunchGame(window);
		Until(() => !Directory.Exists("/proc/" + first));
		// Syncing twice must not add a second copy of the remote's section to the config.
		Assert.Single(File.ReadAllLines("config/rclone.conf"), line => line == "[melmeto]");
		window.Close();
	}

	[AvaloniaFact]
	public void LaunchDownloadsMissingRclone()
	{
		// With no rclone on PATH and nothing listening at the files URL, the launch fails, Launch
		// is enabled again, and no rclone binary is left behind.
		Environment.SetEnvironmentVariable("PATH", "/nonexistent");
		Environment.SetEnvironmentVariable("SYLELIO_FILES_URL", "http://127.0.0.1:" + FreePort());
		var offline = Find<Button>(Behind(), "ButtonLaunch");
		Click(offline);
		Until(() => offline.IsEnabled);
		Assert.False(File.Exists("rclone"));

		Environment.SetEnvironmentVariable("PATH", _path);
		ServeFiles();
		var window = Behind();
		// PATH is emptied only after ServeFiles has started its own rclone, so the launcher cannot
		// find one and has to download it; the size check compares the download with the system
		// binary.
		Environment.SetEnvironmentVariable("PATH", "/nonexistent");
		LaunchGame(window);
		Assert.Equal(new FileInfo("/usr/bin/rclone").Length, new FileInfo("rclone").Length);
		Assert.True(File.GetUnixFileMode("rclone").HasFlag(UnixFileMode.UserExecute));
		window.Close();
	}

	[AvaloniaFact]
	public void CloseEndsTheGame()
	{
		ServeFiles();
		var window = Behind();
		var game = LaunchGame(window);
		// Closing the window must also end the game process it launched.
		window.Close();
		Until(() => !Directory.Exists("/proc/" + game));
	}
}
