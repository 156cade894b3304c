/*
 * Loads the main menu nib with the shared application as its owner, then runs the event loop; Run
 * returns false only when the nib fails to load.
 */
using System;
using MapClass;
using Apple.AppKit;
using Apple.Foundation;
using HMTLib;

namespace HaloApp;
class MainClass
{
	NSApplication Application;
	NSWindow Window;
	public MainClass ()
	{
	}
	
	public bool Run ()
	{
		if (!NSBundleAppKitExtras.LoadNibNamed_owner("MainMenu.nib", NSApplication.SharedApplication))
		{
			Console.WriteLine("Can't Load Nib!");
			return false;
		}
		
		NSApplication.SharedApplication.run();
		return true;
	}
}
