/*
 * Builds a second version-7 map holding a 48-byte hog and a 24-byte ui\other. It then adds the gun
 * and bullet metas, extracted from the standard map, through Add Tags From List. The checks are
 * that the rebuilt map lists and sizes the new tags and gives back every meta, old and new, byte
 * for byte. When a listed file is missing, the map must stay exactly as it was.
 */
using System.IO;
using System.Linq;
using Xunit;
using static HaloApp.Tests.TestMaps;

namespace HaloApp.Tests;

public class RebuildTests
{
	static string target(string folder)
	{
		string path = Path.Combine(folder, "target.map");
		// The bsp is empty, so the index follows the 2048-byte header directly.
		make(path, 7, new byte[0], ("vehi", @"vehicles\hog", Enumerable.Range(0, 48).Select(i => (byte)i).ToArray(), 0, 0),
			("bitm", @"ui\other", new byte[24], 0, 0));
		return path;
	}

	[Fact]
	public void addTagsFromListAddsTheListedTags()
	{
		string metas = folder(), output = folder(), map = target(folder()), list = Path.Combine(metas, "list.txt");
		run("Open Map\n" + standard(folder()) + "\nexpand 4\nselect 5\nclick Recursive\nExtract Meta\n" + metas + "\n");
		File.WriteAllText(list, "weap weapons\\gun\\gun\n\nproj weapons\\gun\\bullet\n");
		// The hog is selected before the rebuild and extracted after it.
		string printed = run("Open Map\n" + map + "\nexpand 1\nselect 2\nAdd Tags From List\n" + metas + "\n" + list + "\nExtract Meta\n" + output
			+ "\nOpen Map\n" + map + "\nexpand 3\nselect 4\nExtract Meta\n" + output + "\nexpand 1\nselect 2\nExtract Meta\n" + output + "\n").output;
		// New metas go in list order, gun then bullet. The gun's meta therefore runs to the
		// bullet's start, which is 32 bytes on.
		Assert.Contains("0: bitm\n1: proj\n2: vehi\n3: weap\n4:   weapons\\gun\\gun\nmetaSizeField: Meta Size: 32\n", printed);
		// weap stays expanded from the earlier expand 3, so the bullet at row 2 pushes the gun to
		// row 5. The bullet is the last meta and runs to the end of the tag data, which is 16
		// bytes.
		Assert.Contains("2:   weapons\\gun\\bullet\n3: vehi\n4: weap\n5:   weapons\\gun\\gun\nmetaSizeField: Meta Size: 16\n", printed);
		foreach (string meta in new[] { "weapons/gun/gun.weap.meta", "weapons/gun/bullet.proj.meta" })
			Assert.Equal(File.ReadAllBytes(Path.Combine(metas, meta)), File.ReadAllBytes(Path.Combine(output, meta)));
		// The hog's meta has moved down by the new entries and names, yet it still reads back as
		// its 48 bytes.
		Assert.Equal(Enumerable.Range(0, 48).Select(i => (byte)i), File.ReadAllBytes(Path.Combine(output, "vehicles/hog.vehi.meta")));
	}

	[Fact]
	public void addTagsFromListWithAMissingFileLeavesTheMap()
	{
		string metas = folder(), map = target(folder()), list = Path.Combine(metas, "list.txt");
		byte[] before = File.ReadAllBytes(map);
		// Without Recursive only the gun's file is written, so the second line of the list names a
		// file that does not exist.
		run("Open Map\n" + standard(folder()) + "\nexpand 4\nselect 5\nExtract Meta\n" + metas + "\n");
		File.WriteAllText(list, "weap weapons\\gun\\gun\nproj weapons\\gun\\bullet\n");
		Assert.Contains("bullet.proj.meta is missing", run("Open Map\n" + map + "\nAdd Tags From List\n" + metas + "\n" + list + "\n").output);
		Assert.Equal(before, File.ReadAllBytes(map));
	}
}
