using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Apple.AppKit;
using HMTLib;

namespace MapClass;

/// <summary>
/// An open map: its headers and index entries. The file is open only while Map reads or writes it,
/// and fs is null otherwise.
/// </summary>
class Map
{
	public string pathToFile;
	public FileStream fs;
	public long magic;
	FILE_HEADER header;
	public INDEX_HEADER indexheader;
	public STRUCT_INDEX_ITEM[] tags;
	public long bspStart;
	public long mapbspSize;
	public long bspMagic;
	bool pc;

	public Map(string filePath)
	{
		pathToFile = filePath;
		readIndex();
	}

	/// <summary>
	/// Reads the headers and the entries. Entries already held keep their objects and take the
	/// positions read now, so the outline's rows stay valid after a rebuild.
	/// </summary>
	void readIndex()
	{
		fs = new FileStream(pathToFile, FileMode.Open, FileAccess.Read);
		var reader = new BinaryReader(fs, new ASCIIEncoding());
		header = new FILE_HEADER(fs, reader);
		// The console build (Version 5) has no ModelRawDataSize in its index header.
		pc = header.Version != 5;
		fs.Seek(header.TagIndexOffset, SeekOrigin.Begin);
		indexheader = new INDEX_HEADER(fs, reader, pc);
		magic = indexheader.index_magic - entriesStart();
		var read = new STRUCT_INDEX_ITEM[indexheader.tagcount];
		for (int x = 0; x < read.Length; x++) {
			read[x] = new STRUCT_INDEX_ITEM(reader, fs, magic);
			if (tags != null && x < tags.Length) {
				tags[x].offset = read[x].offset;
				tags[x].stringoffset = read[x].stringoffset;
				read[x] = tags[x];
			}
		}
		tags = read;
		reader.Close();
		fs = null;
		// A meta runs to the next higher meta, the last to the end of the tag data. An offset
		// outside the tag data points into another file, or is the 0 of a psbs entry.
		foreach (STRUCT_INDEX_ITEM tag in tags) {
			tag.metasize = 0;
			if (tag.offset >= header.TagIndexOffset && tag.offset < dataEnd())
				tag.metasize = tags.Select(t => t.offset).Where(o => o > tag.offset).Append(dataEnd()).Min() - tag.offset;
		}
	}

	long entriesStart()
	{
		return header.TagIndexOffset + (pc ? 40 : 36);
	}

	long dataEnd()
	{
		return header.TagIndexOffset + header.TagIndexMetaLength;
	}

	static string className(STRUCT_INDEX_ITEM tag)
	{
		return GlobalFunctions.reverseString(new string(tag.tagclass, 0, 4));
	}

	/// <summary>
	/// Where extractTag writes a tag's meta: each '\' of the name is a folder.
	/// </summary>
	static string metaPath(string folder, string name, string tagClass)
	{
		return Path.Combine(folder, name.Replace('\\', Path.DirectorySeparatorChar) + "." + tagClass + ".meta");
	}

	public void GetInts(long offset, int count, ref long[] ints, BinaryReader reader)
	{
		reader.BaseStream.Seek(offset, SeekOrigin.Begin);
		for (int i = 0; i < count; i++)
			ints[i] = reader.ReadInt32();
	}

	/// <summary>
	/// Writes the tag's meta, or mapbspSize bytes at bspStart when that isn't 0. With recursive,
	/// every entry whose tag_id stands in the meta is extracted too, and so on down, each once.
	/// </summary>
	public void extractTag(STRUCT_INDEX_ITEM tag, string folder, bool recursive, long bspStart, long mapbspSize, HashSet<STRUCT_INDEX_ITEM> done = null)
	{
		done ??= new HashSet<STRUCT_INDEX_ITEM> { tag };
		byte[] meta = new byte[mapbspSize != 0 ? mapbspSize : tag.metasize];
		using (fs = new FileStream(pathToFile, FileMode.Open, FileAccess.Read)) {
			fs.Seek(mapbspSize != 0 ? bspStart : tag.offset, SeekOrigin.Begin);
			fs.ReadExactly(meta);
		}
		fs = null;
		string path = metaPath(folder, tag.name, className(tag));
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllBytes(path, meta);
		if (!recursive)
			return;
		var ids = new HashSet<ulong>();
		for (int i = 0; i + 4 <= meta.Length; i += 4)
			ids.Add(BitConverter.ToUInt32(meta, i));
		foreach (STRUCT_INDEX_ITEM other in tags)
			if (ids.Contains(other.tag_id) && done.Add(other))
				extractTag(other, folder, true, 0, 0, done);
	}

	public void BatchProcess(string folder, NSProgressIndicator progress)
	{
		progress.maxValue = tags.Length;
		progress.doubleValue = 0;
		for (int x = 0; x < tags.Length; x++) {
			extractTag(tags[x], folder, false, 0, 0);
			progress.doubleValue = x + 1;
		}
	}

	/// <summary>
	/// Writes the file over the tag's meta, offset bytes into it, when it fits there.
	/// </summary>
	public void injectTag(STRUCT_INDEX_ITEM tag, string filePath, long offset)
	{
		byte[] meta = File.ReadAllBytes(filePath);
		if (meta.Length > tag.metasize - offset) {
			Console.WriteLine(filePath + " holds " + meta.Length + " bytes, but only " + (tag.metasize - offset)
				+ " fit in " + tag.name + ": the map is left as it was.");
			return;
		}
		using (fs = new FileStream(pathToFile, FileMode.Open, FileAccess.Write)) {
			fs.Seek(tag.offset + offset, SeekOrigin.Begin);
			fs.Write(meta);
		}
		fs = null;
	}

	public void printTagsWithOnes()
	{
		foreach (STRUCT_INDEX_ITEM tag in tags)
			if (tag.zeros[0] == 1 || tag.zeros[1] == 1)
				Console.WriteLine(className(tag) + " " + tag.name);
	}

	/// <summary>
	/// Rebuilds the map with the listed tags, "class name" a line, their metas read from the files
	/// that extractTag writes in pathToFolder. The new entries and names go after the old entries,
	/// and what followed moves down by their size D; the new metas go at the end of the tag data.
	/// magic drops by D, so the stored pointers keep their values.
	/// </summary>
	public void addTagsFromList(string pathToList, string pathToFolder)
	{
		var added = new List<INDEX_ITEM_EXPANDED_STRUCT>();
		var metas = new List<byte[]>();
		foreach (string line in File.ReadAllLines(pathToList)) {
			if (line.Trim() == "")
				continue;
			string[] words = line.Trim().Split(' ', 2);
			var item = new INDEX_ITEM_EXPANDED_STRUCT();
			item.tagClass = words[0];
			item.filePath = metaPath(pathToFolder, words[1], words[0]);
			if (!File.Exists(item.filePath)) {
				Console.WriteLine(item.filePath + " is missing: the map is left as it was.");
				return;
			}
			metas.Add(File.ReadAllBytes(item.filePath));
			item.estimatedMetaSize = metas[metas.Count - 1].Length;
			item.fileData = new STRUCT_INDEX_ITEM();
			item.fileData.name = words[1];
			added.Add(item);
		}
		long shift = added.Sum(item => 32 + item.fileData.name.Length + 1);
		long newMagic = magic - shift;
		long entriesEnd = entriesStart() + 32 * tags.Length;
		long oldDataEnd = dataEnd();
		long stringPos = entriesEnd + 32 * added.Count;
		long metaPos = oldDataEnd + shift;
		ulong id = tags[tags.Length - 1].tag_id;
		foreach (INDEX_ITEM_EXPANDED_STRUCT item in added) {
			STRUCT_INDEX_ITEM entry = item.fileData;
			entry.tagclass = (GlobalFunctions.reverseString(item.tagClass) + "????????").ToCharArray();
			entry.tag_id = id += 0x10001;
			entry.stringoffset = stringPos;
			entry.offset = item.offset = metaPos;
			item.magic_string_offset = stringPos + newMagic;
			item.magic_metadata_offset = metaPos + newMagic;
			stringPos += entry.name.Length + 1;
			metaPos += item.estimatedMetaSize;
		}
		byte[] old = File.ReadAllBytes(pathToFile);
		using (fs = new FileStream(pathToFile, FileMode.Create, FileAccess.Write)) {
			var writer = new BinaryWriter(fs, new ASCIIEncoding());
			writer.Write(old, 0, (int)entriesEnd);
			foreach (INDEX_ITEM_EXPANDED_STRUCT item in added)
				item.fileData.WriteStruct(writer, newMagic);
			foreach (INDEX_ITEM_EXPANDED_STRUCT item in added) {
				writer.Write(item.fileData.name.ToCharArray());
				writer.Write((byte)0);
			}
			writer.Write(old, (int)entriesEnd, (int)(oldDataEnd - entriesEnd));
			foreach (byte[] meta in metas)
				writer.Write(meta);
			writer.Write(old, (int)oldDataEnd, old.Length - (int)oldDataEnd);
			header.TagIndexMetaLength += shift + metas.Sum(meta => meta.Length);
			header.decomp_len = fs.Length;
			indexheader.tagcount += added.Count;
			indexheader.index_magic -= shift;
			fs.Seek(0, SeekOrigin.Begin);
			header.WriteStruct(writer);
			fs.Seek(header.TagIndexOffset, SeekOrigin.Begin);
			indexheader.WriteStruct(writer, pc);
			writer.Flush();
		}
		fs = null;
		readIndex();
	}
}
