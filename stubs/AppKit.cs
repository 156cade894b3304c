// Plain stand-in for Cocoa#'s Apple.AppKit, which needs macOS's window server: it loads the nib
// from its plain XML form and drives the program from typed lines instead of mouse clicks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Apple.Foundation;

namespace Apple.AppKit;

public static class NSBundleAppKitExtras
{
	/// <summary>
	/// Creates the nib's objects, fills the [Connect] outlets and wires the menu and the outline.
	/// </summary>
	public static bool LoadNibNamed_owner(string name, object owner)
	{
		string path = Path.Combine(AppContext.BaseDirectory, name);
		if (!File.Exists(path))
			return false;
		XDocument nib = XDocument.Load(path);
		XElement[] elements = nib.Descendants("object").ToArray();
		var objects = new Dictionary<string, object> { ["owner"] = owner };
		foreach (XElement e in elements) {
			string className = (string)e.Attribute("class");
			Type appKit = typeof(NSWindow).Assembly.GetType("Apple.AppKit." + className);
			object created = appKit != null ? Activator.CreateInstance(appKit)
				: Activator.CreateInstance(registered(className), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
					null, new object[] { IntPtr.Zero, false }, null);
			((NSObject)created).nibName = (string)e.Attribute("title") ?? (string)e.Attribute("id");
			objects[(string)e.Attribute("id")] = created;
		}
		foreach (XElement e in elements) {
			object created = objects[(string)e.Attribute("id")];
			if (created is NSOutlineView outline) {
				outline.dataSource = objects[(string)e.Attribute("dataSource")];
				outline.outlineDelegate = objects[(string)e.Attribute("delegate")];
			}
			if (created is NSMenuItem item) {
				item.action = (string)e.Attribute("action");
				item.target = objects[(string)e.Attribute("target")];
			}
			NSApplication.SharedApplication.nibObjects.Add(created);
		}
		foreach (XElement e in nib.Descendants("outlet")) {
			object source = objects[(string)e.Attribute("source")];
			FieldInfo field = source.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
				.Single(f => f.GetCustomAttribute<ConnectAttribute>()?.Name == (string)e.Attribute("name"));
			field.SetValue(source, objects[(string)e.Attribute("destination")]);
		}
		foreach (object created in objects.Values)
			NSObject.exported(created, "awakeFromNib")?.Invoke(created, null);
		return true;
	}

	static Type registered(string name)
	{
		return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
			.Single(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == name);
	}
}

public class NSApplication : NSObject
{
	public static NSApplication SharedApplication { get; } = new NSApplication();

	internal List<object> nibObjects = new List<object>();

	/// <summary>
	/// The event loop: a menu item's title sends its action; expand N, select N and click NAME work
	/// the outline and the buttons. It ends the program when the input ends.
	/// </summary>
	public void run()
	{
		NSMenuItem[] menu = nibObjects.OfType<NSMenuItem>().ToArray();
		foreach (NSMenuItem item in menu)
			Console.WriteLine(item.nibName);
		string line;
		while ((line = Console.ReadLine()) != null) {
			string[] words = line.Split(' ', 2);
			NSMenuItem chosen = menu.FirstOrDefault(m => m.nibName == line);
			NSButton button = nibObjects.OfType<NSButton>().FirstOrDefault(b => words[0] == "click" && b.nibName == words[1]);
			try {
				if (chosen != null)
					send(chosen.target, chosen.action, chosen);
				else if (words[0] == "expand")
					nibObjects.OfType<NSOutlineView>().First().expand(int.Parse(words[1]));
				else if (words[0] == "select")
					nibObjects.OfType<NSOutlineView>().First().select(int.Parse(words[1]));
				else if (button != null) {
					button.state = 1 - button.state;
					Console.WriteLine(button.nibName + ": " + button.state);
				} else
					Console.WriteLine("No such item: " + line);
			} catch (Exception e) {
				Exception thrown = e.InnerException ?? e;
				Console.WriteLine(thrown.GetType().Name + ": " + thrown.Message);
			}
		}
		terminate(this);
	}

	[Export ("terminate:")]
	public void terminate(object sender)
	{
		// Exits the process with code 0 straight away. AppKit's terminate: first lets the delegate
		// decide, and this method asks no one.
		Environment.Exit(0);
	}
}

public class NSMenuItem : NSObject
{
	internal string action;
	internal object target;
}

public class NSWindow : NSObject
{
	public void makeKeyAndOrderFront(object sender)
	{
		// This only prints the nib name. AppKit's makeKeyAndOrderFront: shows the window and makes
		// it key.
		Console.WriteLine("Window shown: " + nibName);
	}
}

public class NSOpenPanel : NSObject
{
	public static NSOpenPanel OpenPanel => new NSOpenPanel();

	public bool canChooseFiles = true;
	public bool canChooseDirectories;
	public string filename;

	/// <summary>
	/// Reads a path; an empty line is Cancel.
	/// </summary>
	public int runModalForTypes(NSArray fileTypes)
	{
		Console.WriteLine("Choose a " + (canChooseFiles ? "file" : "folder")
			+ (fileTypes == null ? "" : " (" + string.Join(", ", fileTypes.items) + ")") + ":");
		filename = Console.ReadLine();
		if (string.IsNullOrEmpty(filename)) {
			filename = null;
			return 0;
		}
		return 1;
	}
}

public class NSTableColumn : NSObject
{
}

public class NSOutlineView : NSObject
{
	internal object dataSource;
	internal object outlineDelegate;
	HashSet<object> expanded = new HashSet<object>();

	/// <summary>
	/// Prints each visible row as its number and its indented value, instead of redrawing a view as
	/// AppKit does. expand and select take these row numbers.
	/// </summary>
	public void reloadData()
	{
		int row = 0;
		foreach ((object item, int depth) in rows(null, 0))
			Console.WriteLine(row++ + ": " + new string(' ', 2 * depth)
				+ send(dataSource, "outlineView:objectValueForTableColumn:byItem:", this, null, item));
	}

	IEnumerable<(object, int)> rows(object parent, int depth)
	{
		int count = (int)send(dataSource, "outlineView:numberOfChildrenOfItem:", this, parent);
		for (int i = 0; i < count; i++) {
			object child = send(dataSource, "outlineView:child:ofItem:", this, i, parent);
			yield return (child, depth);
			if (expanded.Contains(child))
				foreach ((object, int) below in rows(child, depth + 1))
					yield return below;
		}
	}

	internal void expand(int row)
	{
		object item = rows(null, 0).ElementAt(row).Item1;
		if ((bool)send(dataSource, "outlineView:isItemExpandable:", this, item))
			expanded.Add(item);
		reloadData();
	}

	internal void select(int row)
	{
		send(outlineDelegate, "outlineView:shouldSelectItem:", this, rows(null, 0).ElementAt(row).Item1);
	}
}

public class NSButton : NSObject
{
	public int state;
}

public class NSTextField : NSObject
{
	string text;

	public string stringValue
	{
		get { return text; }
		// The setter also prints the new text, which AppKit does not do.
		set {
			text = value;
			Console.WriteLine(nibName + ": " + value);
		}
	}
}

public class NSProgressIndicator : NSObject
{
	public double maxValue;
	double value;

	public double doubleValue
	{
		get { return value; }
		// The setter also prints value of maxValue; AppKit only redraws the bar.
		set {
			this.value = value;
			Console.WriteLine(nibName + ": " + value + " of " + maxValue);
		}
	}
}
