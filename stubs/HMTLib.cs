// Small working replacement for HMTLib, which no registry serves: the members that HaloApp calls.
using System;

namespace HMTLib;

public static class GlobalFunctions
{
	public static string reverseString(string text)
	{
		char[] chars = text.ToCharArray();
		Array.Reverse(chars);
		return new string(chars);
	}
}

public static class SwizzleLib
{
	/// <summary>
	/// The console's swizzled pixel order: the bits of x, y (and z, while the depth is over 1)
	/// interleaved from the lowest, each coordinate giving bits only while 2^k is under its size.
	/// </summary>
	public class Swizzle
	{
		int width, height, depth;

		public Swizzle(int width, int height, int depth)
		{
			this.width = width;
			this.height = height;
			this.depth = depth;
		}

		public int DoSwizzle(int x, int y)
		{
			int index = 0, bit = 0;
			for (int k = 0; (1 << k) < Math.Max(width, Math.Max(height, depth)); k++) {
				if ((1 << k) < width)
					index |= ((x >> k) & 1) << bit++;
				if ((1 << k) < height)
					index |= ((y >> k) & 1) << bit++;
				// z is always 0 here, but its bit still takes a place.
				if ((1 << k) < depth)
					bit++;
			}
			return index;
		}
	}
}
