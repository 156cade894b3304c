using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace HaloApp.Tests;

static class TestMaps
{
	/// <summary>
	/// Runs the built program with typed lines, as its user does, and gives back what it printed.
	/// </summary>
	public static (string output, int code) run(string lines, string folder = null)
	{
		var start = new ProcessStartInfo("dotnet", Path.Combine(folder ?? AppContext.BaseDirectory, "HaloApp.dll"));
		start.RedirectStandardInput = start.RedirectStandardOutput = true;
		using Process program = Process.Start(start);
		program.StandardInput.Write(lines);
		program.StandardInput.Close();
		string output = program.StandardOutput.ReadToEnd();
		program.WaitForExit();
		return (output, program.ExitCode);
	}

	public static uint id(int index)
	{
		return 0xE1740000 + (uint)index * 0x10001;
	}

	public static byte[] ints(params uint[] values)
	{
		var bytes = new byte[values.Length * 4];
		Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
		return bytes;
	}

	/// <summary>
	/// Writes a map: the 2048-byte header, the bsp bytes, the index, the names and the metas, these
	/// in reverse index order. A tag without meta stores `pointer` as its data pointer as it is.
	/// Gives back magic and where each meta is.
	/// </summary>
	public static (long magic, long[] metas) make(string path, int version, byte[] bsp, params (string cls, string name, byte[] meta, int pointer, int flag)[] tags)
	{
		int indexHeader = version == 5 ? 36 : 40;
		long tagIndex = 2048 + bsp.Length, magic = 0x40440000 - (tagIndex + indexHeader);
		var map = new MemoryStream();
		var writer = new BinaryWriter(map, Encoding.Latin1);
		writer.Write(Encoding.ASCII.GetBytes("daeh"));
		foreach (long value in new long[] { version, 0, 0, tagIndex, 0 })
			writer.Write((int)value);
		map.Position = 0x7FC;
		writer.Write(Encoding.ASCII.GetBytes("toof"));
		writer.Write(bsp);
		foreach (long value in new long[] { 0x40440000, id(0), 0, tags.Length, 0, 0, 0, 0 })
			writer.Write((int)value);
		if (version != 5)
			writer.Write(0);
		writer.Write(0x74616773);
		long name = map.Position + 32 * tags.Length, meta = name;
		foreach (var tag in tags)
			meta += tag.name.Length + 1;
		var metas = new long[tags.Length];
		for (int i = tags.Length - 1; i >= 0; i--)
			if (tags[i].meta != null) {
				metas[i] = meta;
				meta += tags[i].meta.Length;
			}
		for (int i = 0; i < tags.Length; i++) {
			char[] cls = tags[i].cls.ToCharArray();
			Array.Reverse(cls);
			writer.Write(cls);
			writer.Write(new string('\xFF', 8).ToCharArray());
			writer.Write(id(i));
			writer.Write((int)(name + magic));
			writer.Write(tags[i].meta == null ? tags[i].pointer : (int)(metas[i] + magic));
			writer.Write(tags[i].flag);
			writer.Write(0);
			name += tags[i].name.Length + 1;
		}
		foreach (var tag in tags)
			writer.Write((tag.name + "\0").ToCharArray());
		for (int i = tags.Length - 1; i >= 0; i--)
			writer.Write(tags[i].meta ?? new byte[0]);
		map.Position = 8;
		writer.Write((int)map.Length);
		map.Position = 20;
		writer.Write((int)(map.Length - tagIndex));
		File.WriteAllBytes(path, map.ToArray());
		return (magic, metas);
	}

	/// <summary>
	/// The map most tests open. Its rows: 0 bitm, 1 proj, 2 sbsp, 3 scnr, 4 weap. The gun and its
	/// bullet refer to each other; the cursor lists two images, 4x4 at 16 and 8x2 at 64 in
	/// bitmaps.map; the scenario's last 32 bytes point at the 16 bsp bytes.
	/// </summary>
	public static string standard(string folder)
	{
		string path = Path.Combine(folder, "test.map");
		var bitmap = new byte[200];
		int[] images = { 4, 4, 16, 8, 2, 64 };
		for (int i = 0; i < 2; i++) {
			BitConverter.GetBytes((short)images[3 * i]).CopyTo(bitmap, 104 + 48 * i + 4);
			BitConverter.GetBytes((short)images[3 * i + 1]).CopyTo(bitmap, 104 + 48 * i + 6);
			ints((uint)images[3 * i + 2], 32).CopyTo(bitmap, 104 + 48 * i + 24);
		}
		var bsp = new byte[16];
		new Random(1).NextBytes(bsp);
		(long magic, long[] metas) = make(path, 7, bsp,
			("weap", @"weapons\gun\gun", ints(1, 2, id(1), 3, 4, 5, 6, 7), 0, 0),
			("proj", @"weapons\gun\bullet", ints(id(0), 9, 9, 9), 0, 0),
			("bitm", @"ui\cursor", bitmap, 0, 0),
			("scnr", @"levels\test\test", ints(0, 0, 0, 0, 0, 0, 0, 0, 2048, 16, 0x1234, 0, 0, 0, 0, 0), 0, 0),
			("sbsp", @"levels\test\test", null, 0, 0),
			("bitm", @"ui\external", null, 5, 1));
		using (var map = new FileStream(path, FileMode.Open))
		{
			map.Position = metas[2] + 96;
			map.Write(ints(2, (uint)(metas[2] + 104 + magic)));
		}
		return path;
	}

	public static string folder()
	{
		return Directory.CreateTempSubdirectory("haloapp").FullName;
	}
}
