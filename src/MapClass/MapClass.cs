/*
 * Reads and writes the binary structures of a map file: the file header at offset 0, the index
 * header, and one fixed-size record per tag. Each type's constructor reads its fields from a
 * BinaryReader, and its WriteStruct writes the same fields back in the same order as 32-bit ints.
 * Index records translate pointers by a magic value, subtracting it on read and adding it back on
 * write.
 */
using System;
using System.IO;
using System.Text;
using Apple.AppKit;
using HMTLib;

namespace MapClass;

class FILE_HEADER
{
#pragma warning disable 0169
	static long HEADER_EMPTY_INTS = 484; //484
#pragma warning restore 0169
	public long id;
	public long Version;
	public long decomp_len;
	public long Unknown1;
	public long TagIndexOffset;
	public long TagIndexMetaLength;
	public long[] Reserved1 = new long[2];
	public string name;
	public string BuildDate;
	public long MapType;
	public long Unknown4;
	
	// the rest is empty
	public long Footer;
	public long[] Reserved2 = new long[HEADER_EMPTY_INTS];
	
	/// <summary>
	/// Always starts at offset 0 and reads eight ints, two 32-char strings, then two ints. The one
	/// char buffer is reused for both strings, and each new string copies it first.
	/// </summary>
	public FILE_HEADER (FileStream stream, BinaryReader reader)
	{
		stream.Seek(0, SeekOrigin.Begin);
		id = reader.ReadInt32();
		Version = reader.ReadInt32();
		decomp_len = reader.ReadInt32();
		Unknown1 = reader.ReadInt32();
		TagIndexOffset = reader.ReadInt32();
		TagIndexMetaLength = reader.ReadInt32();
		Reserved1[0] = reader.ReadInt32();
		Reserved1[1] = reader.ReadInt32();
		
		char[] stringData = new char[32];
		reader.Read (stringData, 0, 32);
		name = new string(stringData);
		reader.Read (stringData, 0, 32);
		BuildDate = new string(stringData);
		
		MapType = reader.ReadInt32();
		Unknown4 = reader.ReadInt32();
	}
	/// <summary>
	/// Writes the fields in read order, casting each long to a 32-bit int, which drops any higher
	/// bits; the strings are written as their chars. It then jumps to 0x7FC, the last four bytes
	/// before 0x800, and writes the closing four-char marker.
	/// </summary>
	public void WriteStruct (BinaryWriter br) {
		br.Write((int)id);
		br.Write((int)Version);
		br.Write((int)decomp_len);
		br.Write ((int)Unknown1);
		br.Write ((int)TagIndexOffset);
		br.Write ((int)TagIndexMetaLength);
		br.Write ((int)Reserved1[0]);
		br.Write ((int)Reserved1[1]);
		br.Write (name.ToCharArray ());
		br.Write (BuildDate.ToCharArray ());
		br.Write ((int)MapType);
		br.Write ((int)Unknown4);
		br.BaseStream.Seek (0x7FC, SeekOrigin.Begin);
		br.Write (new char[]{ 't', 'o', 'o', 'f' });
	}
	public override string ToString()
	{
		return "ID:" + id +
		"\nVersion:" + Version +
		"\ndecomp_len:" + decomp_len +
		"\nUnknown1:" + Unknown1 +
		"\nTagIndexOffset:" + TagIndexOffset +
		"\nTagIndexMetaLength:" + TagIndexMetaLength +
		"\nReserved0:" + Reserved1[0] +
		"\nReserved1:" + Reserved1[1] +
		"\nName:" + name +
		"\nBuildDate:" + BuildDate +
		"\nMapType:" + MapType +
		"\nUnknown4:" + Unknown4;
		
	}
}

class INDEX_HEADER
{
	public long index_magic;
	public long BaseTag;
	public long unknown2;
	public long tagcount;
	public long vertex_object_count;
	public long ModelRawDataOffset;
	public long indices_object_count;
	public long indices_offset;
	public long ModelRawDataSize;
	public long footer;
	
	/// <summary>
	/// Reads from the reader's current position, so the caller must seek to the index header first.
	/// With pc true there is one extra int, ModelRawDataSize, making 10 ints (40 bytes) instead of
	/// 9 (36 bytes).
	/// </summary>
	public INDEX_HEADER (FileStream stream, BinaryReader reader, bool pc)
	{
		index_magic = reader.ReadInt32();
		BaseTag = reader.ReadInt32();
		unknown2 = reader.ReadInt32();
		tagcount = reader.ReadInt32();
		vertex_object_count = reader.ReadInt32();
		ModelRawDataOffset = reader.ReadInt32();
		indices_object_count = reader.ReadInt32();
		indices_offset = reader.ReadInt32();
		if (pc)
		{
			ModelRawDataSize = reader.ReadInt32();
		}
		footer = reader.ReadInt32();
	}
	/// <summary>
	/// Must get the same pc flag as when the header was read, or every later field shifts by four
	/// bytes.
	/// </summary>
	public void WriteStruct (BinaryWriter br, bool pc) {
		br.Write((int)index_magic);
		br.Write ((int)BaseTag);
		br.Write ((int)unknown2);
		br.Write ((int)tagcount);
		br.Write ((int)vertex_object_count);
		br.Write ((int)ModelRawDataOffset);
		br.Write ((int)indices_object_count);
		br.Write ((int)indices_offset);
		if (pc) br.Write ((int)ModelRawDataSize);
		br.Write ((int)footer);
	}
	public override string ToString()
	{
		return "index_magic:" + index_magic +
		"\nBaseTag:" + BaseTag +
		"\nunknown2:" + unknown2 +
		"\ntagcount:" + tagcount +
		"\nvertex_object_count:" + vertex_object_count +
		"\nModelRawDataOffset:" + ModelRawDataOffset +
		"\nindices_object_count:" + indices_object_count +
		"\nindices_offset:" + indices_offset +
		"\nModelRawDataSize:" + ModelRawDataSize +
		"\nfooter:" + footer;
	}
}

class STRUCT_INDEX_ITEM : IComparable
{
	public ulong tag_id;
	public char[] tagclass = new char[12];
	public long stringoffset;
	public long offset;
	public long[] zeros = new long[2];
	public string name;
	public long metasize;
	public STRUCT_INDEX_ITEM()
	{
		name = "";
	}
	/// <summary>
	/// Reads a 12-char class, the id and a name pointer. It then seeks to the name, reads chars up
	/// to a zero char, and restores the position before reading the data offset and two more ints.
	/// </summary>
	public STRUCT_INDEX_ITEM(BinaryReader reader, FileStream stream, long magic)
	{
		
		tagclass = reader.ReadChars(12);
		tag_id = reader.ReadUInt32 ();
		stringoffset = reader.ReadInt32 () - magic; 
		long cachedSeek = stream.Seek(0, SeekOrigin.Current);
		stream.Seek(stringoffset, SeekOrigin.Begin);
		var b = new StringBuilder();
		while (reader.PeekChar() != 0)
				b.Append(reader.ReadChar());
		name = b.ToString();
		stream.Seek(cachedSeek, SeekOrigin.Begin);
		offset = reader.ReadInt32();
		// Only an offset beyond the current stream position is treated as shifted by magic;
		// smaller values are kept as they are.
		if (offset > stream.Position)
		    offset-=magic;
		zeros[0] = reader.ReadInt32 ();
		zeros[1] = reader.ReadInt32 ();
        
	}

	
	/// <summary>
	/// Orders records by data offset, casting the difference to int.
	/// </summary>
	public int CompareTo(Object obj)
	{
		return (int)(offset - ((STRUCT_INDEX_ITEM)obj).offset);
	}
	/// <summary>
	/// Writes 32 bytes: 12 class bytes, then the id, the name pointer and the data offset, each
	/// pointer with magic added back, then the two extra ints. A '?' in the class is written as
	/// 0xFF and any other char as its low byte. A "psbs" entry gets 0 as its data offset.
	/// </summary>
	public void WriteStruct (BinaryWriter bw, long magic) {
		for (int i = 0; i < 12; i++) {

		    if (tagclass[i] == '?')
		    {
		    	bw.Write((byte)0xFF);
		    }
		    else
		    {
		        bw.Write ((byte)tagclass [i]);
		    }
		}
		bw.Write ((uint)tag_id);
		bw.Write ((int)(stringoffset + magic));
		if (new string(tagclass, 0, 4) == "psbs") {
			bw.Write (0);
		} else {
			bw.Write ((int)(offset + magic));
		}
		bw.Write ((int)zeros[0]);
		bw.Write ((int)zeros[1]);
	}
	public override string ToString()
	{
		return name;
	}
}
	/// <summary>
	/// Plain field holder for an index record with its path, class, estimated meta size and
	/// offsets; it has no behaviour of its own.
	/// </summary>
	class INDEX_ITEM_EXPANDED_STRUCT {
		public STRUCT_INDEX_ITEM fileData;
		public string filePath;
		public string tagClass;
		public long estimatedMetaSize;
		public long offset;
		public long magic_metadata_offset;
		public long magic_string_offset;
		public INDEX_ITEM_EXPANDED_STRUCT () {
			
		}
	}
