using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DallaTia.Desktop;

/// <summary>The About dialog: the app's name, its version and its website.</summary>
public sealed class AboutWindow : Window
{
	/// <summary>
	/// The version shown: the app bundle's when there is one, else the entry assembly's
	/// informational version without its build metadata. Read once.
	/// </summary>
	public static string Version { get; } = BundleVersion()
		?? ((Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "")
			.Split('+')[0] is { Length: > 0 } fromInformational ? fromInformational : "(no version)");

	/// <summary>
	/// The CFBundleShortVersionString of the app bundle's Info.plist, on macOS only;
	/// null anywhere else, or when the file is missing, unreadable or has no such key.
	/// </summary>
	private static string? BundleVersion()
	{
		// Only a macOS app bundle has an Info.plist beside the executable's folder.
		if (!OperatingSystem.IsMacOS()) return null;
		try
		{
			// The base directory is Contents/MacOS inside a bundle, so ".." reaches Contents,
			// where Info.plist sits.
			string plist = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Info.plist"));
			if (!File.Exists(plist)) return null;
			// DTDs ignored and no resolver, so a doctype in the file cannot fetch a
			// URL or a file.
			using XmlReader reader = XmlReader.Create(plist,
				new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
			XElement? root = XDocument.Load(reader).Root;
			// A plist dict lists a key element and then its value element as siblings, so the
			// value is found by position, not by name.
			List<XElement> children = root?.Element("dict")?.Elements().ToList() ?? [];
			int key = children.FindIndex(e => e.Name == "key" && e.Value == "CFBundleShortVersionString");
			// The key must have a following element, and a value that is blank after trimming
			// counts as none. This lets the informational version take over.
			return key >= 0 && key + 1 < children.Count ? children[key + 1].Value.Trim() is { Length: > 0 } value ? value : null : null;
		}
		// A plist that cannot be read or parsed counts as no bundle version.
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException) { return null; }
	}

	/// <summary>
	/// The Version property is evaluated once for the type, so a plist read error cannot fail here.
	/// </summary>
	public AboutWindow()
	{
		Title = "About DallaTia";
		Width = 380;
		SizeToContent = SizeToContent.Height;
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		// This is the shared brush that ColorSchemes recolours, so an open dialog follows a scheme
		// change.
		Background = Look.Window;

		Button site = new()
		{
			Content = "www.dallatia.example",
			HorizontalAlignment = HorizontalAlignment.Center
		};
		// A failed launch is not caught here.
		site.Click += async (_, _) => await Launcher.LaunchUriAsync(new Uri("https://www.dallatia.example"));

		Button ok = new()
		{
			Content = "OK",
			HorizontalAlignment = HorizontalAlignment.Center,
			IsDefault = true,
			IsCancel = true,
			MinWidth = 80
		};
		// IsDefault and IsCancel let both Enter and Escape close the dialog through this handler.
		ok.Click += (_, _) => this.Close();

		Content = new StackPanel
		{
			Spacing = 8,
			Margin = new Thickness(24),
			Children =
			{
				new TextBlock { Text = "DallaTia", FontSize = 22, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
				new TextBlock { Text = $"Version {Version}", HorizontalAlignment = HorizontalAlignment.Center },
				new TextBlock { Text = "Karaoke hosting software", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center },
				new TextBlock
				{
					Text = $"© {DateTime.Now.Year} Example Software Co.",
					Foreground = Brushes.Gray,
					HorizontalAlignment = HorizontalAlignment.Center,
					Margin = new Thickness(0, 8, 0, 0)
				},
				site,
				ok
			}
		};
	}
}
