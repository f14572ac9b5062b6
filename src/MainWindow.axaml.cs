/*
 * Gates starting a synced application behind a license key that a licensing HTTP service checks.
 * The constructor reads a stored key from key.conf and validates it through CheckProductAsync.
 * ToggleLicenseKey either activates a key (validate, enable launch, persist) or removes it (server
 * remove call, delete key.conf). The launch button's enabled state doubles as the "activated"
 * flag. Launch runs in a background task: it makes sure rclone starts, downloading it if needed,
 * adds an http remote to its config, syncs the platform folder, then starts the application with
 * the key. The started process is kept in _process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SyleLio.Data;

namespace SyleLio;

public partial class MainWindow : Window
{
	/// <summary>
	/// Application started by Launch. It is killed on relaunch and when the window closes, and
	/// stays null until a launch reaches the start step.
	/// </summary>
	private Process _process;
	private readonly HttpClient _httpClient;
	/// <summary>
	/// Key sent to the license service and passed to the launched application. It is set from
	/// key.conf at startup, or from the text box in CheckProductAsync.
	/// </summary>
	private string _licenseKey = string.Empty;
	/// <summary>
	/// Base URLs come from environment variables, with a built-in default when a variable is unset.
	/// </summary>
	private readonly string _licenseUrl = Environment.GetEnvironmentVariable("SYLELIO_LICENSE_URL") ?? "https://license.vendor.example";
	private readonly string _filesUrl   = Environment.GetEnvironmentVariable("SYLELIO_FILES_URL") ?? "https://files.vendor.example";
	public MainWindow()
	{
		InitializeComponent();
		_httpClient = new();
		// Not awaited, so the window shows while the stored key is checked. Launch is enabled only
		// if that check passes.
		CheckKeyConfigAsync();
	}

	protected override void OnClosing(WindowClosingEventArgs e)
	{
		_process?.Kill();
		base.OnClosing(e);
	}

	private async void Launch(object sender, RoutedEventArgs e)
	{
		_process?.Kill();
		// Disabled for the whole sequence so a second click cannot start another run. It is
		// re-enabled after the task ends, including on the early-return failure paths.
		ButtonLaunch.IsEnabled = false;
		await Task.Run(async () =>
		{
			try{
				// Probe run with no arguments. If starting it throws, the binary is downloaded
				// into the working directory instead.
				using var proc = new Process(){
					StartInfo = new ProcessStartInfo(){
						FileName               = "rclone",
						UseShellExecute        = false,
						RedirectStandardOutput = true,
						CreateNoWindow         = true,
					},
				};
				proc.Start();
				await proc.WaitForExitAsync();
			}catch(Exception){
				try{
					if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)){
						var data = await _httpClient.GetByteArrayAsync(_filesUrl + "/rclone.exe");
						await File.WriteAllBytesAsync("rclone.exe", data);
					}else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux)){
						var data = await _httpClient.GetByteArrayAsync(_filesUrl + "/rclone");
						await File.WriteAllBytesAsync("rclone", data);
						// A downloaded file needs the execute bit before it can be started. Owner
						// and group get read, write and execute.
						File.SetUnixFileMode("rclone",
											 UnixFileMode.UserRead    | UnixFileMode.UserWrite    | UnixFileMode.UserExecute
										   | UnixFileMode.GroupRead   | UnixFileMode.GroupWrite   | UnixFileMode.GroupExecute);
					}else{
						throw new PlatformNotSupportedException("Only Windows and Linux are supported.");
					}
				}catch(Exception error){
					Console.WriteLine(error);
					// Returning ends only the background task. Launch still continues afterwards
					// and re-enables the button.
					return;
				}
			}

			try{
				using var proc = new Process(){
					StartInfo = new ProcessStartInfo(){
						FileName               = "rclone",
						Arguments              = "config file",
						UseShellExecute        = false,
						RedirectStandardOutput = true,
						CreateNoWindow         = true,
					},
				};
				proc.Start();
				// Output is read line by line, and the line containing ".conf" is taken as the
				// config file path after trimming surrounding whitespace.
				var reader = proc.StandardOutput;

				while(!reader.EndOfStream){
					var line = await reader.ReadLineAsync();
					if(line is not null && line.Contains(".conf")){
						// found config path
						var path    = line.Trim();
						var create  = true;
						if(File.Exists(path)){
							var content = await File.ReadAllLinesAsync(path);
							// If the remote section already exists, nothing is appended, so
							// repeated launches do not duplicate it.
							if(content.Any(line => line.Contains("[melmeto]"))){
								create = false;
							}
						}

						if(create){
							var text = new StringBuilder();
							// Two blank lines separate the new section from whatever the existing
							// file ends with.
							text.AppendLine();
							text.AppendLine();
							text.AppendLine("[melmeto]");
							text.AppendLine("type = http");
							text.AppendLine("url = " + _filesUrl);
							// The config directory may not exist yet when no config file has been
							// written.
							Directory.CreateDirectory(Path.GetDirectoryName(path));
							await File.AppendAllTextAsync(path, text.ToString());
						}
					}
				}
				await proc.WaitForExitAsync();
			}catch(Exception error){
				Console.WriteLine(error);
				return;
			}

			try{
				Console.WriteLine("Checking for updates...");
				// The sync is awaited, so the local MelmeTo folder under the working directory
				// matches the remote platform folder before the executable starts.
				if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)){
					// Check for updates on windows
					using var proc = new Process(){
						StartInfo = new ProcessStartInfo(){
							FileName               = "rclone",
							Arguments              = "sync melmeto:WindowsDesktop MelmeTo",
							UseShellExecute        = false,
							RedirectStandardOutput = true,
							CreateNoWindow         = true,
						},
					};
					proc.Start();
					await proc.WaitForExitAsync();
					// Not awaited. The key goes to the application as the value after "-license".
					_process = Process.Start("./MelmeTo/WP2.exe", new[]{ "-license", _licenseKey });
				}else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux)){
					// Check for updates on linux
					using var proc = new Process(){
						StartInfo = new ProcessStartInfo(){
							FileName               = "rclone",
							Arguments              = "sync melmeto:LinuxDesktop MelmeTo",
							UseShellExecute        = false,
							RedirectStandardOutput = true,
							CreateNoWindow         = true,
						},
					};
					proc.Start();
					await proc.WaitForExitAsync();
					// The main executable and two bundled helper tools get execute permission
					// after each sync, before the start.
					File.SetUnixFileMode("./MelmeTo/WP2.x86_64",
										 UnixFileMode.UserRead    | UnixFileMode.UserWrite    | UnixFileMode.UserExecute
									   | UnixFileMode.GroupRead   | UnixFileMode.GroupWrite   | UnixFileMode.GroupExecute);
					File.SetUnixFileMode("./MelmeTo/WP2_Data/StreamingAssets/FBX2glTF/FBX2glTF-linux-x86_64",
										 UnixFileMode.UserRead    | UnixFileMode.UserWrite    | UnixFileMode.UserExecute
									   | UnixFileMode.GroupRead   | UnixFileMode.GroupWrite   | UnixFileMode.GroupExecute);
					File.SetUnixFileMode("./MelmeTo/WP2_Data/StreamingAssets/IfcConvert",
										 UnixFileMode.UserRead    | UnixFileMode.UserWrite    | UnixFileMode.UserExecute
									   | UnixFileMode.GroupRead   | UnixFileMode.GroupWrite   | UnixFileMode.GroupExecute);
					_process = Process.Start("./MelmeTo/WP2.x86_64", new[]{ "-license", _licenseKey });
				}else{
					throw new PlatformNotSupportedException("Only Windows and Linux are supported.");
				}
			}catch(Exception error){
				Console.WriteLine(error);
				return;
			}
		});
		ButtonLaunch.IsEnabled = true;
	}

	private async void ToggleLicenseKey(object sender, RoutedEventArgs e)
	{
		// A disabled launch button means no key is active yet, so this click activates; otherwise
		// it removes the key.
		if(!ButtonLaunch.IsEnabled){
			// we need to activate
			if(!await CheckProductAsync()){
				return;
			}

			LabelLicenseKey.Content  = "The license key was activated.";
			ButtonLaunch.IsEnabled   = true;
			ButtonLicenseKey.Content = "Remove License Key";
			try{
				// If storing fails, only the message changes. The key stays active for this
				// session but is not restored on the next start.
				await File.WriteAllTextAsync("key.conf", _licenseKey);
			}catch(Exception){
				LabelLicenseKey.Content = "Could not store the license key.";
			}
		}else{
			// we need to remove the license key from this device
			try{
				var url = new StringBuilder(_licenseUrl);
				url.Append('/').Append("remove");
				url.Append('/').Append(_licenseKey);
				// Any non-null response counts as a successful removal. A null body leaves the
				// state and key.conf unchanged.
				var product = await _httpClient.GetFromJsonAsync<Product>(url.ToString());
				if(product is not null){
					LabelLicenseKey.Content  = "The license key was removed.";
					ButtonLaunch.IsEnabled   = false;
					ButtonLicenseKey.Content = "Activate License Key";
					if(File.Exists("key.conf")){
						File.Delete("key.conf");
					}
				}
			}catch(Exception){
				LabelLicenseKey.Content = "Something did not work.";
			}
		}
	}

	private async Task<bool> CheckProductAsync()
	{
		try{
			// check if text box has a value when initialized program dont read values
			if(!string.IsNullOrEmpty(TextBoxLicenseKey.Text))
				_licenseKey = TextBoxLicenseKey.Text;
			var url = new StringBuilder(_licenseUrl);
			url.Append('/').Append("license");
			url.Append('/').Append(_licenseKey);
			// The machine name is sent as the device identifier and later compared with the
			// returned key's HardwareId.
			url.Append('/').Append(Environment.MachineName);
			var product = await _httpClient.GetFromJsonAsync<Product>(url.ToString());
			if(product is not null){
				// Checks run in order: name, start date, expiry, then key match. The first failure
				// sets the message and returns false; for example, a start date of tomorrow gives
				// "can not be used yet".
				if(product.Name != "MelmeTo 2"){
					LabelLicenseKey.Content = "This key is not for this product.";
					return false;
				}

				if(product.StartDateTime > DateTime.Now){
					LabelLicenseKey.Content = "This product can not be used yet.";
					return false;
				}

				if(product.ExpiryDateTime < DateTime.Now){
					LabelLicenseKey.Content = "This products license expired.";
					return false;
				}

				foreach(var licenseKey in product.Keys){
					// A key that is missing from the list, or a null response, falls through to
					// "This key is invalid."
					if(licenseKey.Value == _licenseKey.Trim()){
						if(licenseKey.HardwareId != Environment.MachineName){
							LabelLicenseKey.Content = "This key is already activated on a different device.";
							return false;
						}

						// found key
						return true;
					}
				}
			}
		}catch(Exception _){
			LabelLicenseKey.Content = "Something did not work.";
			return false;
		}

		LabelLicenseKey.Content = "This key is invalid.";
		return false;
	}
	
	private async void CheckKeyConfigAsync()
	{
		try{
			// A missing or unreadable file throws and is swallowed, leaving launch disabled and
			// the key empty.
			var key = await File.ReadAllTextAsync("key.conf");
			_licenseKey = key;
			TextBoxLicenseKey.Text = _licenseKey;
			if(!await CheckProductAsync()){
				return;
			}

			LabelLicenseKey.Content  = "Welcome back!";
			ButtonLaunch.IsEnabled   = true;
			ButtonLicenseKey.Content = "Remove License Key";
		}catch (Exception){
			// ignored
		}
	}
}
