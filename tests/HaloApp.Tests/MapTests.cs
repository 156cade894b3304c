/*
 * Runs the built program with typed menu lines against the standard test map, then checks the
 * files it writes and the bytes it leaves in the map. The tree rows are those the outline prints:
 * the classes are listed in sorted order, and each class opened by expand N puts its entries just
 * below it.
 */
using System;
using System.IO;
using Xunit;
using static HaloApp.Tests.TestMaps;

namespace HaloApp.Tests;

public class MapTests
{
	// Rows once the weap class is open: 0 bitm, 1 proj, 2 sbsp, 3 scnr, 4 weap, 5 the gun.
	const string selectGun = "\nexpand 4\nselect 5\n";

	[Fact]
	public void extractMetaWritesTheTagsMeta()
	{
		string output = folder();
		run("Open Map\n" + standard(folder()) + selectGun + "Extract Meta\n" + output + "\n");
		// Not recursive, so the gun's id(1) reference to the bullet is ignored and only one file
		// is written.
		Assert.Equal(ints(1, 2, id(1), 3, 4, 5, 6, 7), File.ReadAllBytes(Path.Combine(output, "weapons/gun/gun.weap.meta")));
		Assert.Single(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
	}

	[Fact]
	public void recursiveExtractTakesEachReferencedTagOnce()
	{
		// The gun and its bullet refer to each other.
		string output = folder();
		// The gun names the bullet and the bullet names the gun. The done set stops the second
		// visit, so the run reaches the end of its input and exits with 0 instead of recursing
		// without end.
		Assert.Equal(0, run("Open Map\n" + standard(folder()) + selectGun + "click Recursive\nExtract Meta\n" + output + "\n").code);
		Assert.Equal(ints(id(0), 9, 9, 9), File.ReadAllBytes(Path.Combine(output, "weapons/gun/bullet.proj.meta")));
		Assert.Equal(2, Directory.GetFiles(output, "*", SearchOption.AllDirectories).Length);
	}

	[Fact]
	public void extractOfTheBspTakesTheBytesTheScenarioPointsAt()
	{
		string map = standard(folder()), output = folder();
		// Rows 2 and 3 are the sbsp class and its one entry. The scenario's ints 8 and 9 are 2048
		// and 16, which mark the 16 random bytes written right after the 2048-byte header.
		run("Open Map\n" + map + "\nexpand 2\nselect 3\nExtract Meta\n" + output + "\n");
		Assert.Equal(File.ReadAllBytes(map)[2048..2064], File.ReadAllBytes(Path.Combine(output, "levels/test/test.sbsp.meta")));
	}

	[Fact]
	public void batchExtractWritesEveryTag()
	{
		string output = folder();
		Assert.EndsWith("progressBar1: 6 of 6\n", run("Open Map\n" + standard(folder()) + "\nBatch Extract\n" + output + "\n").output);
		// There is one file per entry. The scnr and sbsp share the name levels\test\test and are
		// told apart only by their class extension.
		Assert.Equal(6, Directory.GetFiles(output, "*.meta", SearchOption.AllDirectories).Length);
	}

	[Fact]
	public void injectMetaOverwritesOnlyTheTagsMeta()
	{
		string map = standard(folder()), meta = Path.Combine(folder(), "bullet.meta");
		byte[] before = File.ReadAllBytes(map), bullet = ints(7, 7, 7, 7);
		File.WriteAllBytes(meta, bullet);
		run("Open Map\n" + map + "\nexpand 1\nselect 2\nInject Meta\n" + meta + "\n");
		// Dividing by 2 turns the position in the hex string into a byte position.
		int at = Convert.ToHexString(before).IndexOf(Convert.ToHexString(ints(id(0), 9, 9, 9))) / 2;
		bullet.CopyTo(before, at);
		Assert.Equal(before, File.ReadAllBytes(map));
	}

	[Fact]
	public void injectMetaLongerThanTheMetaLeavesTheMap()
	{
		string map = standard(folder()), meta = Path.Combine(folder(), "bullet.meta");
		byte[] before = File.ReadAllBytes(map);
		// The bullet's meta runs to the gun's, which is 16 bytes away, so 17 bytes is one too
		// many.
		File.WriteAllBytes(meta, new byte[17]);
		Assert.Contains("left as it was", run("Open Map\n" + map + "\nexpand 1\nselect 2\nInject Meta\n" + meta + "\n").output);
		Assert.Equal(before, File.ReadAllBytes(map));
	}

	[Fact]
	public void findOnesPrintsTheFlaggedTags()
	{
		// The listing printed on opening ends at row 4. ui\external is the only entry made with
		// flag 1, so it is the one line that Find Ones adds.
		Assert.EndsWith("4: weap\nbitm ui\\external\n", run("Open Map\n" + standard(folder()) + "\nFind Ones\n").output);
	}
}
