/*
 * Runs the built program as a child process through TestMaps.run, typing menu names, paths and
 * outline commands such as "expand n" and "select n" as lines, then checks what it printed and its
 * exit code. Maps come from TestMaps in fresh temporary folders.
 */
using System.IO;
using System.Linq;
using Xunit;
using static HaloApp.Tests.TestMaps;

namespace HaloApp.Tests;

public class ProgramTests
{
	[Fact]
	public void startPrintsTheMenuAndQuitEndsIt()
	{
		(string output, int code) = run("Quit\nOpen Map\n");
		Assert.StartsWith("Open Map\nExtract Meta\nInject Meta\nBatch Extract\nAdd Tags From List\nFind Ones\nSwizzle\nDeswizzle\nMap Rebuild\nQuit\n", output);
		Assert.DoesNotContain("Choose", output);
		Assert.Equal(0, code);
	}

	[Fact]
	public void startWithoutTheNibFails()
	{
		string bare = folder();
		// The copy holds every built file except the nib, and the program runs from there.
		foreach (string file in Directory.GetFiles(System.AppContext.BaseDirectory))
			if (Path.GetFileName(file) != "MainMenu.nib")
				File.Copy(file, Path.Combine(bare, Path.GetFileName(file)));
		(string output, int code) = run("", bare);
		Assert.Equal("Can't Load Nib!\n", output);
		Assert.Equal(1, code);
	}

	[Fact]
	public void openMapShowsClassesThenSortedTags()
	{
		string output = run("Open Map\n" + standard(folder()) + "\nexpand 0\n").output;
		// After "expand 0", the two bitm tags take rows 1 and 2, sorted by name, and proj moves to
		// row 3.
		Assert.Contains("0: bitm\n1: proj\n2: sbsp\n3: scnr\n4: weap\n0: bitm\n1:   ui\\cursor\n2:   ui\\external\n3: proj\n", output);
	}

	[Fact]
	public void selectShowsEachTagsMetaSize()
	{
		// Metas lie in reverse index order: each runs to the next higher one, the gun's to the end
		// of the tag data; the external image and the bsp entry point outside it.
		string output = run("Open Map\n" + standard(folder()) + "\nexpand 0\nselect 0\nselect 1\nselect 2\nexpand 4\nselect 5\nexpand 7\nselect 8\n").output;
		// Substring(26) drops "metaSizeField: Meta Size: ". Row 0 is a class row and prints no
		// size. Rows 5 and 8, after both expands, are the sbsp entry and the gun, whose eight ints
		// make 32 bytes.
		Assert.Equal(new[] { "200", "0", "0", "32" }, output.Split('\n').Where(line => line.StartsWith("metaSizeField")).Select(line => line.Substring(26)));
	}

	[Fact]
	public void consoleMapHasTheShortIndexHeader()
	{
		string path = Path.Combine(folder(), "console.map");
		make(path, 5, new byte[0], ("weap", "gun", new byte[24], 0, 0), ("vehi", "hog", new byte[8], 0, 0));
		string output = run("Open Map\n" + path + "\nexpand 1\nselect 2\n").output;
		Assert.EndsWith("2:   gun\nmetaSizeField: Meta Size: 24\n", output);
	}

	[Fact]
	public void actionsWithNothingChosenOrAPanelCancelledDoNothing()
	{
		// Before a map is open, with each panel cancelled, and after another Open Map, which leaves
		// no tag selected.
		string map = standard(folder());
		string output = run("Swizzle\nDeswizzle\nExtract Meta\nInject Meta\nBatch Extract\nFind Ones\nAdd Tags From List\nOpen Map\n\nOpen Map\n" + map
			+ "\nexpand 4\nselect 5\nExtract Meta\n\nInject Meta\n\nBatch Extract\n\nAdd Tags From List\n\nOpen Map\n" + map + "\nExtract Meta\nSwizzle\n").output;
		Assert.DoesNotContain("Exception", output);
		// The seven come from the five cancelled panels and the two Open Maps given a path; no
		// action asks before a map is open.
		Assert.Equal(7, output.Split('\n').Count(line => line.StartsWith("Choose")));
		Assert.EndsWith("4: weap\n", output);
	}

	[Fact]
	public void mapRebuildShowsItsWindow()
	{
		Assert.EndsWith("Window shown: Map Rebuild\n", run("Map Rebuild\n").output);
	}
}
