/*
 * Wraps index entries and their class groups as NSObject items for the outline view. Tag sorts by
 * name. TagClass holds its Tags in an ArrayList, sorts them through Tag.CompareTo and displays its
 * class string reversed.
 */
using System;
using Apple.Foundation;

namespace HaloApp;
class Tag : NSObject, IComparable
{
	public MapClass.STRUCT_INDEX_ITEM tag;
	
	public Tag (MapClass.STRUCT_INDEX_ITEM newTag)
	{
		tag = newTag;
	}
	public int CompareTo(object obj)
	{
		return tag.name.CompareTo(((Tag)obj).tag.name);
	}
	public override string ToString()
	{
		return tag.name;
	}
}

class TagClass : NSObject, IComparable
{
	public string myClass;
	
	internal System.Collections.IList items;

    /// <summary>
    /// Native-handle constructor; items is left null on this path.
    /// </summary>
    protected TagClass (IntPtr _ptr, bool release) : base (_ptr, release) {
    }
	public TagClass(string type)
	{
		myClass = type;
		items = new System.Collections.ArrayList();
	}
	public int Count
	{
		get{
			return items.Count;
		}
	}
	
	/// <summary>
	/// Reverses a string recursively: "abcd" becomes Reverse("bcd") + "a", which ends as "dcba".
	/// </summary>
	public static string Reverse(string strValue)
	{
		if (strValue.Length == 1)
			return strValue;
		else
			return Reverse(strValue.Substring(1, strValue.Length - 1)) +
				strValue.Substring(0, 1);
	}
	public int CompareTo(object obj)
	{
		return myClass.CompareTo(((TagClass)obj).myClass);
	}
	public void Sort()
	{
		((System.Collections.ArrayList)items).Sort();
	}
	public void addTag(Tag newTag)
	{
		items.Add(newTag);
	}
	public Tag tagAtIndex(int idx)
	{
		return (Tag)items[idx];
	}
	public override string ToString()
	{
		return Reverse(myClass);
	}
}
