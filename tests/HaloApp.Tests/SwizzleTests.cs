using System;
using System.IO;
using System.Linq;
using Xunit;
using static HaloApp.Tests.TestMaps;

namespace HaloApp.Tests;

/// <summary>
/// The program rewrites pixels in the archive at the path that it names: each test makes the file
/// there, and removes what it made.
/// </summary>
public class SwizzleTests : IDisposable
{
	const string bitmaps = "/Applications/Halo/Maps/bitmaps.map";
	string made = new[] { "/Applications", "/Applications/Halo", "/Applications/Halo/Maps" }.FirstOrDefault(d => !Directory.Exists(d));
	byte[] kept = File.Exists(bitmaps) ? File.ReadAllBytes(bitmaps) : null;
	byte[] linear = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();

	public SwizzleTests()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(bitmaps));
		File.WriteAllBytes(bitmaps, linear);
	}

	public void Dispose()
	{
		if (kept != null)
			File.WriteAllBytes(bitmaps, kept);
		else if (made != null)
			Directory.Delete(made, true);
		else
			File.Delete(bitmaps);
	}

	/// <summary>
	/// The cursor's images, 4x4 at 16 and 8x2 at 64, 2 bytes a pixel, in the console's order: the
	/// bits of x and y interleaved from the lowest, each while 2^k is under its size.
	/// </summary>
	static byte[] swizzled(byte[] linear)
	{
		byte[] result = (byte[])linear.Clone();
		for (int p = 0; p < 16; p++) {
			int x = p % 4, y = p / 4;
			Array.Copy(linear, 16 + 2 * p, result, 16 + 2 * ((x & 1) | (y & 1) << 1 | (x & 2) << 1 | (y & 2) << 2), 2);
			x = p % 8;
			y = p / 8;
			Array.Copy(linear, 64 + 2 * p, result, 64 + 2 * ((x & 1) | (y & 1) << 1 | (x & 6) << 1), 2);
		}
		return result;
	}

	[Fact]
	public void swizzleReordersTheSelectedBitmapsImages()
	{
		run("Open Map\n" + standard(folder()) + "\nexpand 0\nselect 1\nSwizzle\n");
		Assert.Equal(swizzled(linear), File.ReadAllBytes(bitmaps));
	}

	[Fact]
	public void deswizzleBringsThemBackToLinearOrder()
	{
		File.WriteAllBytes(bitmaps, swizzled(linear));
		run("Open Map\n" + standard(folder()) + "\nexpand 0\nselect 1\nDeswizzle\n");
		Assert.Equal(linear, File.ReadAllBytes(bitmaps));
	}

	[Fact]
	public void anotherClassSelectedLeavesThePixels()
	{
		run("Open Map\n" + standard(folder()) + "\nexpand 4\nselect 5\nSwizzle\nDeswizzle\n");
		Assert.Equal(linear, File.ReadAllBytes(bitmaps));
	}
}
