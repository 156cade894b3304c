/*
 * Handles the main window's actions and serves as the data source for its outline view. loadMap
 * builds a Map from a chosen file and groups its index entries into TagClass buckets: the buckets
 * live in tagClasses and their sorted keys in tagClassArray. The outline data-source methods read
 * those two fields to show classes as expandable rows and tags as leaves. Selecting a tag row
 * stores it in currentTag, and saveMeta, injectMeta, swizzle and deswizzle act on that tag.
 * swizzle and deswizzle rewrite pixel data in place through RunSwizzle. Actions return early when
 * myMap or currentTag is null.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using MapClass;
using Apple.AppKit;
using Apple.Foundation;
using HMTLib;

namespace HaloApp;
[Register ("MainController")]
public class MainController : NSObject
{
	/// <summary>
	/// Wraps an existing native object handle and passes the release flag to NSObject unchanged.
	/// </summary>
	protected MainController (IntPtr raw, Boolean release) : base(raw, release)
    {
    }
	
	
	#region Exported Methods
	/// <summary>
	/// Shows the window held in the _mapRebuildWindow outlet and makes it key; the window is not
	/// created here.
	/// </summary>
	[Export ("openMapRebuildWindow:")]
	public void openMapRebuildWindow(object sender)
	{
		_mapRebuildWindow.makeKeyAndOrderFront (this);
	}
	
	/// <summary>
	/// Lets the user pick only a folder, then passes it with the progress indicator to
	/// Map.BatchProcess. A panel result other than 1 means the user cancelled, so nothing runs, and
	/// without a loaded map the panel never opens.
	/// </summary>
	[Export ("batchExtract:")]
	public void batchExtract(object sender)
	{
		if (myMap == null) return;
		NSOpenPanel myPanel = NSOpenPanel.OpenPanel;
		myPanel.canChooseFiles = false;
		myPanel.canChooseDirectories = true;
		int result = myPanel.runModalForTypes(null);
		if (result != 1) return;
		string pathToFolder = myPanel.filename;
		
		myMap.BatchProcess(pathToFolder, _progressBar1);
	}
	
	/// <summary>
	/// Runs once the nib's outlets are set and gives tagClasses an empty table, so the outline view
	/// reports zero classes until a map is loaded.
	/// </summary>
	[Export ("awakeFromNib")]
	public void awakeFromNib ()
	{
		tagClasses = new Hashtable();
	}
	/// <summary>
	/// Direction for RunSwizzle: Swizzle copies pixels from row order into swizzled order, and
	/// DeSwizzle copies them back.
	/// </summary>
	public enum SwizzleType {
		Swizzle,
		DeSwizzle
	};
	/// <summary>
	/// Acts only on a selected tag of class "mtib". It walks the tag's image records and rewrites
	/// each image's pixels, in place in the fixed-path bitmaps.map, into swizzled order. The map is
	/// read through myMap.fs when that stream exists, and that stream is left open. Otherwise a
	/// private stream is opened here and closed at the end.
	/// </summary>
	[Export ("swizzle:")]
	public void swizzle (object sender) {
		if (currentTag == null) return;
		MapClass.STRUCT_INDEX_ITEM tag = currentTag.tag;
		if (new string(tag.tagclass, 0, 4) == "mtib") {
			BinaryReader br;
			if (myMap.fs != null) {
				br = new BinaryReader(myMap.fs);
			} else {
				br = new BinaryReader (new System.IO.FileStream(myMap.pathToFile, FileMode.Open, FileAccess.ReadWrite));
			}
				br.BaseStream.Seek(tag.offset, SeekOrigin.Begin);
				// Moves 96 bytes (168-72) past the tag's start to reach the image count and the
				// pointer to the image records.
				br.BaseStream.Seek(168-72, SeekOrigin.Current);
				long imagecount = br.ReadInt32 ();
				long offset = br.ReadInt32 ();
				// The stored pointer is shifted by magic, so subtracting magic gives the file
				// position of the first record.
				br.BaseStream.Seek(offset-myMap.magic, SeekOrigin.Begin);
				// Each record takes 48 bytes: one int, ten shorts, rawptr and rawsize, and four
				// trailing ints that are skipped at the end of the loop body.
				for (int x = 0; x<imagecount; x++) {
					long metaptr = br.ReadInt32 ();
					short width = br.ReadInt16 ();
					Console.WriteLine(width);
					short height = br.ReadInt16 ();
					//index from bitmaps.map
					short bitmapIndex = br.ReadInt16();
					short unic = br.ReadInt16 ();
					short unk6 = br.ReadInt16 ();
					short unk7 = br.ReadInt16 ();
					short foot = br.ReadInt16 ();
					short x0 = br.ReadInt16 ();
					short x1 = br.ReadInt16 ();
					short x2 = br.ReadInt16 ();
					long rawptr = br.ReadInt32();
					long rawsize = br.ReadInt32();
					//extract the raw pixel stuff and replace it with the new ordered stuff
					
					BinaryReader br0 = new BinaryReader(new System.IO.FileStream("/Applications/Halo/Maps/bitmaps.map", FileMode.Open, FileAccess.ReadWrite));
					// rawptr and rawsize are used as a plain file offset and byte count in
					// bitmaps.map, with no magic subtracted.
					br0.BaseStream.Seek(rawptr, SeekOrigin.Begin);
					byte[] bChunk = this.fillActualBytes(br0, rawsize);
					//swizzle!
					br0.BaseStream.Flush();
					br0.Close();
					
					// The writing stream is opened only after the reading stream is closed, so the
					// two never hold the file at the same time.
					BinaryWriter bw = new BinaryWriter(new System.IO.FileStream("/Applications/Halo/Maps/bitmaps.map", FileMode.Open, FileAccess.ReadWrite), new System.Text.ASCIIEncoding());
					bw.BaseStream.Seek(rawptr, SeekOrigin.Begin);
					// The image is taken at 16 bits per pixel. The result is as long as bChunk, so
					// exactly rawsize bytes are overwritten.
					byte[] newChunk = RunSwizzle(bChunk, width, height, -1, 16, SwizzleType.Swizzle);
					writeActualBytes(bw, newChunk);
                    bw.Flush();
					bw.Close();

					// Skips the record's last 16 bytes so the next pass starts at the next record.
					// The map reader is not moved by the bitmaps.map streams, which are separate.
					br.ReadInt32 ();
					br.ReadInt32 ();
					br.ReadInt32 ();
					br.ReadInt32 ();
				}
				// Closes only a stream this method opened; myMap.fs stays open.
				if (myMap.fs == null)
					br.Close();
		}
	}
	/// <summary>
	/// Walks the records of an "mtib" tag exactly as swizzle does. Each image is turned from
	/// swizzled order back into row order and written to the same offset.
	/// </summary>
	[Export ("deswizzle:")]
	public void deswizzle (object sender) {
		if (currentTag == null) return;
		MapClass.STRUCT_INDEX_ITEM tag = currentTag.tag;
		if (new string(tag.tagclass, 0, 4) == "mtib") {
			BinaryReader br;
			if (myMap.fs != null) {
				br = new BinaryReader(myMap.fs);
			} else {
				br = new BinaryReader (new System.IO.FileStream(myMap.pathToFile, FileMode.Open, FileAccess.ReadWrite));
			}
				br.BaseStream.Seek(tag.offset, SeekOrigin.Begin);
				br.BaseStream.Seek(168-72, SeekOrigin.Current);
				long imagecount = br.ReadInt32 ();
				long offset = br.ReadInt32 ();
				br.BaseStream.Seek(offset-myMap.magic, SeekOrigin.Begin);
				for (int x = 0; x<imagecount; x++) {
					long metaptr = br.ReadInt32 ();
					short width = br.ReadInt16 ();
					Console.WriteLine(width);
					short height = br.ReadInt16 ();
					//index from bitmaps.map
					short bitmapIndex = br.ReadInt16();
					short unic = br.ReadInt16 ();
					short unk6 = br.ReadInt16 ();
					short unk7 = br.ReadInt16 ();
					short foot = br.ReadInt16 ();
					short x0 = br.ReadInt16 ();
					short x1 = br.ReadInt16 ();
					short x2 = br.ReadInt16 ();
					long rawptr = br.ReadInt32();
					long rawsize = br.ReadInt32();
					//extract the raw pixel stuff and replace it with the new ordered stuff
					
					BinaryReader br0 = new BinaryReader(new System.IO.FileStream("/Applications/Halo/Maps/bitmaps.map", FileMode.Open, FileAccess.ReadWrite));
					br0.BaseStream.Seek(rawptr, SeekOrigin.Begin);
					byte[] bChunk = this.fillActualBytes(br0, rawsize);
					//swizzle!
					br0.BaseStream.Flush();
					br0.Close();
					
					BinaryWriter bw = new BinaryWriter(new System.IO.FileStream("/Applications/Halo/Maps/bitmaps.map", FileMode.Open, FileAccess.ReadWrite), new System.Text.ASCIIEncoding());
					bw.BaseStream.Seek(rawptr, SeekOrigin.Begin);
					byte[] newChunk = RunSwizzle(bChunk, width, height, -1, 16, SwizzleType.DeSwizzle);
					writeActualBytes(bw, newChunk);
                    bw.Flush();
					bw.Close();

					br.ReadInt32 ();
					br.ReadInt32 ();
					br.ReadInt32 ();
					br.ReadInt32 ();
				}
				if (myMap.fs == null)
					br.Close();
		}
	}
	/// <summary>
	/// Writes every byte of bChunk at the writer's current position, one Write(byte) call each; an
	/// empty array writes nothing.
	/// </summary>
	public void writeActualBytes(BinaryWriter br, byte[] bChunk) {
		for (int x = 0; x < bChunk.Length; x++) {
			br.Write(bChunk[x]);
		}
	}
	/// <summary>
	/// Reads numBytes bytes from the current position. If the stream ends first, ReadByte throws
	/// EndOfStreamException and no partial array is returned. A numBytes of 0 gives an empty array.
	/// </summary>
	public byte[] fillActualBytes(BinaryReader br, long numBytes) {
		byte[] newBytes = new byte[numBytes];
		for (int x = 0; x<numBytes; x++) {
			newBytes[x] = br.ReadByte ();
		}
		return newBytes;
	}
	/// <summary>
	/// Builds a new array the same size as bin. For each pixel it copies BitCount/8 bytes between
	/// the row-major position (y*width+x) and the position SwizzleLib gives for (x, y), and Action
	/// decides which side is the source. Example with BitCount 16, width 4 and pixel (1,2): the row
	/// index is (2*4+1)*2 = 18, so Swizzle copies bin[18] and bin[19] to DoSwizzle(1,2)*2. Any
	/// result byte that no pixel is copied into stays zero.
	/// </summary>
	public byte[] RunSwizzle(byte[] bin, int width, int height, int depth, int BitCount, SwizzleType Action) {
		SwizzleLib.Swizzle[] SwizzleInfo = new SwizzleLib.Swizzle[1];
		SwizzleInfo[0] = new SwizzleLib.Swizzle(width, height, depth);
		long destIndex = 0;
		long sourceIndex = 0;
		byte[] CurMip = new byte[bin.Length];
		//actual bytes , height of the image, not the row.
		for (int y = 0; y < height; y++) {
			//width of the image and because the bytes per pixel is 2 its equal to width
			for (int x = 0; x < width; x++) {
				switch (Action) {
				case SwizzleType.DeSwizzle:
					destIndex = (y * width + x) * (BitCount / 8);
					sourceIndex = SwizzleInfo[0].DoSwizzle(x, y) * (BitCount / 8);
					break;
				case SwizzleType.Swizzle:
					sourceIndex = (y * width + x) * (BitCount / 8);
					destIndex = SwizzleInfo[0].DoSwizzle(x, y) * (BitCount / 8);
					break;
				}
				//there can be any amount of bytes per pixel, so we use bitcount/8
				for (int i = 0; i < (BitCount / 8); i++) {
					CurMip[destIndex + i] = bin[sourceIndex + i];
				}
			}
		}
		return CurMip;
	}
	/// <summary>
	/// Uses the same panel twice: first to pick a folder, then, switched to files only, to pick the
	/// list file. Cancelling either step stops before anything is added. Both paths go to
	/// Map.addTagsFromList, with the list path first.
	/// </summary>
	[Export ("addFromList:")]
	public void addFromList(object sender)
	{
		if (myMap == null) return;
		NSOpenPanel myPanel = NSOpenPanel.OpenPanel;
		myPanel.canChooseFiles = false;
		myPanel.canChooseDirectories = true;
		int result = myPanel.runModalForTypes(null);
		if (result != 1) return;
		string pathToFolder = myPanel.filename;
		
		myPanel.canChooseFiles = true;
		myPanel.canChooseDirectories = false;
		result = myPanel.runModalForTypes(null);
		if (result != 1) return;
		string pathToList = myPanel.filename;
		
		myMap.addTagsFromList(pathToList, pathToFolder);
	}
	
	
	/// <summary>
	/// Passes the request to the loaded map's printTagsWithOnes and does nothing when no map is
	/// loaded.
	/// </summary>
	[Export ("findOnes:")]
	public void findOnes(object sender)
	{
		if (myMap == null) return;
		myMap.printTagsWithOnes();
	}
	
	
	/// <summary>
	/// Extracts the selected tag into a chosen folder, recursing when the switch is on (state 1). A
	/// tag of class "psbs" needs two extra values, taken from the first "rncs" tag. That tag's
	/// three ints sit 32 bytes before the end of its meta, at offset + metasize - 32. Tags of any
	/// other class get 0 and 0.
	/// </summary>
	[Export ("saveMeta:")]
	public void saveMeta (object sender)
	{
		if (currentTag == null) return;
		NSOpenPanel myPanel = NSOpenPanel.OpenPanel;
		myPanel.canChooseFiles = false;
		myPanel.canChooseDirectories = true;
		int result = myPanel.runModalForTypes(null);
		if (result != 1) return;
		string pathToFolder = myPanel.filename;
		
		// These stay 0 and are passed only for tags that are not of class "psbs".
		long bspStart = 0;
		long mapbspSize = 0;
		
		long[] ints = new long[3];
		// If no "rncs" tag exists, the loop ends without reading anything and ints stays all zero.
		if (new string(currentTag.tag.tagclass, 0, 4) != "psbs") {
			myMap.extractTag(currentTag.tag, pathToFolder, _recursiveSwitch.state == 1, bspStart, mapbspSize);
		} else {
			{
				for (var x = 0; x < myMap.indexheader.tagcount; x++) {
					STRUCT_INDEX_ITEM t = myMap.tags[x];
					if (new string(t.tagclass, 0, 4) == "rncs") {
						long extraPtr = t.offset + t.metasize; 

						// A separate stream on the map file is opened just for this read and
						// closed before the loop breaks, so only the first "rncs" tag is used.
						BinaryReader metaReader = new BinaryReader (new System.IO.FileStream(myMap.pathToFile, FileMode.Open, FileAccess.ReadWrite));
						myMap.GetInts(extraPtr-32, 3, ref ints, metaReader);

						myMap.bspStart = ints[0];
						myMap.mapbspSize = ints[1];
						myMap.bspMagic = ints[2];
					    Console.WriteLine(myMap.bspStart + " " + myMap.mapbspSize + " " + myMap.bspMagic);
						metaReader.Close();
						break;
					}
				}
			}
			// ints[0] and ints[1] are the start and size just stored on the map; the third value
			// is kept only on myMap.
			myMap.extractTag(currentTag.tag, pathToFolder, _recursiveSwitch.state == 1, ints[0], ints[1]);
		}
	}
	
	
	/// <summary>
	/// Lets the user pick a file with the .meta extension and writes it into the selected tag
	/// through Map.injectTag.
	/// </summary>
	[Export ("injectMeta:")]
	public void injectMeta (object sender)
	{
		if (currentTag == null) return;
		NSOpenPanel myPanel = NSOpenPanel.OpenPanel;
		
		NSArray fileTypes = NSArray.ArrayWithObject(new NSString("meta"));
		
		int result = myPanel.runModalForTypes(fileTypes);
		if (result != 1) return;
		string filePath = myPanel.filename;
		
		myMap.injectTag(currentTag.tag, filePath, 0);
	}
	
	
	/// <summary>
	/// Replaces the loaded map with one read from a chosen .map file, then groups its index entries
	/// for the outline view. There is one TagClass per distinct four-char class, keyed in
	/// tagClasses by GlobalFunctions.reverseString of that class, and each entry is wrapped in a
	/// Tag.
	/// </summary>
	[Export ("loadMap:")]
	public void loadMap (object sender)
	{
		NSOpenPanel myPanel = NSOpenPanel.OpenPanel;
		
		NSArray fileTypes = NSArray.ArrayWithObject(new NSString("map"));
		
		int result = myPanel.runModalForTypes(fileTypes);
		if (result != 1) return;
		string filePath = myPanel.filename;
		
		// The grouping is rebuilt from scratch for the new map, and no tag of the old one stays
		// selected.
		myMap = new MapClass.Map(filePath);
		currentTag = null;
		tagClasses = new Hashtable();
		for (int x = 0; x < myMap.indexheader.tagcount; x++)
		{
			string className = new string(myMap.tags[x].tagclass, 0, 4);
			string key = GlobalFunctions.reverseString(className);
			// Entries that share a class key go into the same TagClass, so duplicate classes merge
			// into a single root row.
			if (tagClasses.ContainsKey(key))
			{
				TagClass existingClass = (TagClass)tagClasses[key];
				existingClass.addTag(new Tag(myMap.tags[x]));
			}
			else
			{
				// The TagClass keeps the class string as read, not the key; its ToString reverses
				// that string for display.
				tagClasses.Add(key, new TagClass(className));
				TagClass newClass = (TagClass)tagClasses[key];
				newClass.addTag(new Tag(myMap.tags[x]));
			}
		}
		
		// tagClassArray holds the keys in sorted order and fixes the order of the root rows;
		// OutlineViewChildOfItem turns a row index into a TagClass through it. Each class's tags
		// are then sorted by name.
		tagClassArray = new System.Collections.ArrayList(tagClasses.Keys);
		tagClassArray.Sort();
		for (int i = 0; i < tagClassArray.Count; i++)
		{
			((TagClass)tagClasses[tagClassArray[i]]).Sort();
		}
		
		// The view is reloaded only after both tables are rebuilt, because the data-source methods
		// read them directly.
		_myOutlineView.reloadData();
    }
	#endregion
	

	#region Defined Actions
	/// <summary>
	/// Any non-null row may be selected, but only a Tag row becomes currentTag and updates the meta
	/// size label. Selecting a class row keeps the previous tag.
	/// </summary>
	[Export ("outlineView:shouldSelectItem:")]
	public bool ShouldSelectItem (NSOutlineView outlineView, Object item)
	{
		if (item == null) return false;
		
		if (item is Tag)
		{
			currentTag = (Tag)item;
			_metaSizeField.stringValue = "Meta Size: " + currentTag.tag.metasize;
		}
		
		return true;
	}
	
	/// <summary>
	/// A null item is the root, and its children are the classes. A TagClass has one child per Tag,
	/// and a Tag has none. The table is created here if the view asks before awakeFromNib has run.
	/// </summary>
	[Export ("outlineView:numberOfChildrenOfItem:")]
	public int OutlineViewNumberOfChildrenOfItem (NSOutlineView outlineView,
		Object item)
	{
		if (tagClasses == null) {
			tagClasses = new Hashtable();
		}
		if (item == null) return tagClasses.Count;

		if (item.GetType() != typeof (TagClass))
			return 0;
		TagClass tagClass = item as TagClass;
		
		return tagClass.Count;
	}
	
	/// <summary>
	/// Only class rows can be expanded; tag rows are leaves.
	/// </summary>
	[Export ("outlineView:isItemExpandable:")]
	public bool OutlineViewIsItemExpandable(NSOutlineView outlineView, 
		Object item)
	{
		if (item.GetType() == typeof(TagClass))
			return true;
		else
			return false;
	}
	/// <summary>
	/// Under the root, index i gives the class at position i of the sorted key list. Inside a
	/// class, index is the tag's position after that class's Sort.
	/// </summary>
	[Export ("outlineView:child:ofItem:")]
	public Object OutlineViewChildOfItem(NSOutlineView outlineView, int index, Object item)
	{

		TagClass tagClass = item as TagClass;
		if (tagClass != null)
			return tagClass.tagAtIndex(index);
		else
			return tagClasses[tagClassArray[index]];
	}
	
	/// <summary>
	/// Each row shows its item's ToString: a tag's name, or a class's reversed class string.
	/// </summary>
	[Export ("outlineView:objectValueForTableColumn:byItem:")]
	public Object OutlineViewObjectValueForTableColumnByItem(NSOutlineView outlineView, NSTableColumn tableColumn, Object item)
	{
		if (item != null)
			return item.ToString();
		else
			return null;
	}
	#endregion


	#region Variables
	/// <summary>
	/// Null until loadMap runs, so actions that need it check it, or currentTag, first.
	/// </summary>
	MapClass.Map myMap;
	/// <summary>
	/// Set only by row selection and cleared by loadMap.
	/// </summary>
	Tag currentTag;
	/// <summary>
	/// Maps each class key to its TagClass; after each load its keys match tagClassArray.
	/// </summary>
	internal Hashtable tagClasses;
	System.Collections.ArrayList tagClassArray;
	#endregion


	#region Interface
	#pragma warning disable 0169, 0649
	/// <summary>
	/// Outlets filled from the nib by name; each is null until the nib is loaded.
	/// </summary>
	[Connect (Name = "progressBar1", Type = "@", Size = 4)]
	public NSProgressIndicator _progressBar1;
	
	[Connect (Name = "myOutlineView", Type = "@", Size = 4)]
	public NSOutlineView _myOutlineView;
	
	[Connect (Name = "mapRebuildWindow", Type = "@", Size = 4)]
	public NSWindow _mapRebuildWindow;
	
	[Connect (Name = "recursiveSwitch", Type = "@", Size = 4)]
	public NSButton _recursiveSwitch;

	[Connect (Name = "metaSizeField", Type = "@", Size = 4)]
	public NSTextField _metaSizeField;
	#pragma warning restore 0169, 0649
	#endregion
}
