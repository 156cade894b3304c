// Plain stand-in for Cocoa#'s Apple.Foundation, which needs macOS: the members that HaloApp calls.
using System;
using System.Linq;
using System.Reflection;

namespace Apple.Foundation;

public class NSObject
{
	// The name or title that the nib gives the object.
	internal string nibName;

	public NSObject()
	{
	}

	// There is no native object behind the handle here.
	public NSObject(IntPtr raw, bool release) : this()
	{
	}

	/// <summary>
	/// Sends a selector as the Cocoa# runtime did: to the target's method marked [Export] with it.
	/// </summary>
	internal static object send(object target, string selector, params object[] args)
	{
		MethodInfo method = exported(target, selector)
			?? throw new MissingMethodException(target.GetType().Name + " does not respond to " + selector);
		return method.Invoke(target, args);
	}

	/// <summary>
	/// The target's method marked [Export] with the selector, or null.
	/// </summary>
	internal static MethodInfo exported(object target, string selector)
	{
		return target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
			.FirstOrDefault(method => method.GetCustomAttribute<ExportAttribute>()?.Selector == selector);
	}
}

public class NSString : NSObject
{
	string value;

	public NSString(string value)
	{
		this.value = value;
	}

	public override string ToString()
	{
		return value;
	}
}

public class NSArray : NSObject
{
	internal object[] items;

	public static NSArray ArrayWithObject(object item)
	{
		return new NSArray { items = new[] { item } };
	}
}

[AttributeUsage(AttributeTargets.Class)]
public class RegisterAttribute : Attribute
{
	public string Name;

	public RegisterAttribute(string name)
	{
		Name = name;
	}
}

[AttributeUsage(AttributeTargets.Method)]
public class ExportAttribute : Attribute
{
	public string Selector;

	public ExportAttribute(string selector)
	{
		Selector = selector;
	}
}

[AttributeUsage(AttributeTargets.Field)]
public class ConnectAttribute : Attribute
{
	public string Name;
	public string Type;
	public int Size;
}
