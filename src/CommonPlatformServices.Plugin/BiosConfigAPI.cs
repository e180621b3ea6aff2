/*
 * Reads and writes BIOS settings through WMI classes in one fixed BIOS-attributes namespace.
 * Listing names runs one name-only query per attribute class and merges the rows. A single lookup
 * tries the enumeration, integer and string classes in that order and builds a typed attribute
 * from the first matching row. A write first reads and validates the attribute, then calls
 * SetAttribute on the first interface object returned. Queries and the write are serialized
 * through one shared lock object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Core;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

[SupportedOSPlatform("windows")]
public class BiosConfigAPI : IBiosConfigAPI
{
	#region Constants

	/// <summary>
	/// The queries and the SetAttribute call both run in this namespace, and the class names below
	/// are resolved inside it.
	/// </summary>
	private const string BiosAttributesNamespace = @"root\dcim\sysman\biosattributes";
	private const string SystemClassPath = "Win32_ComputerSystem";
	private const string CollectionClassPath = "CollectionAttribute";
	private const string EnumerationClassPath = "EnumerationAttribute";
	private const string IntegerClassPath = "IntegerAttribute";
	private const string StringClassPath = "StringAttribute";
	private const string InterfaceClassPath = "BIOSAttributeInterface";

	#endregion Constants

	// Lock object to synchronize access to the WMI object across threads
	private readonly object _wmiLock = new();

	public List<string> GetBiosAttributeNames()
	{
		// Each query fetches only the name column. The three results are disposed at method end,
		// after the loop below, because Union is deferred and reads them while the loop runs.
		using var enumEnum = DoManagementQuery($"SELECT {nameof(BaseAttribute.AttributeName)} FROM {EnumerationClassPath}");
		using var intEnum = DoManagementQuery($"SELECT {nameof(BaseAttribute.AttributeName)} FROM {IntegerClassPath}");
		using var strEnum = DoManagementQuery($"SELECT {nameof(BaseAttribute.AttributeName)} FROM {StringClassPath}");
		
		// Starting from an empty sequence lets the three results chain with Union. Union also
		// drops any element that the default comparer treats as equal to one already seen.
		var attributeCollection = new List<ManagementObject>().AsEnumerable();
		attributeCollection = attributeCollection.Union(enumEnum).Union(intEnum).Union(strEnum);
		
		var attributeNames = new List<string>();
		foreach (var attribute in attributeCollection)
		{
			// A row whose AttributeName is null would throw here, because the null-forgiving
			// operator does not guard ToString.
			attributeNames.Add(attribute[nameof(BaseAttribute.AttributeName)].ToString()!);
		}

		return attributeNames;
	}
	
	public IBiosAttribute GetBiosAttribute(string attributeName)
	{
		BaseAttribute baseAttribute;

		// The first class that matches decides the type, so a name present in several classes is
		// treated as an enumeration before an integer, and as an integer before a string. A string
		// attribute therefore costs three WMI queries.
		if (GetEnumerationAttribute(attributeName, out var enumAttribute))
		{
			baseAttribute = enumAttribute;
		} else if (GetIntegerAttribute(attributeName, out var intAttribute))
		{
			baseAttribute = intAttribute;
		} else if (GetStringAttribute(attributeName, out var strAttribute))
		{
			baseAttribute = strAttribute;
		}
		else
		{
			throw new DtpException("GetBiosAttribute: Attribute does not exist");
		}

		return baseAttribute;
	}

	public void SetBiosAttribute(string attributeName, object value)
	{
		// Validation uses a fresh read of the attribute. An unknown name fails here with the
		// GetBiosAttribute exception before any write is attempted.
		if (!GetBiosAttribute(attributeName).Validate(value))
		{
			throw new DtpException("Proposed value is invalid");
		}

		// Holding the lock for the whole write stops other threads' queries from running between
		// fetching the interface object and invoking SetAttribute.
		lock (_wmiLock)
		{
			try
			{
				using var enumerable = new SmarterWmiHelper(namespacePath: BiosAttributesNamespace, classPath: InterfaceClassPath).Get();
				var biosAttributeInterface = enumerable.First();

				using var setAttribMethod = biosAttributeInterface.GetMethodParameters("SetAttribute");
				// A zero security type, a zero handle count and a null handle mean the call
				// carries no security handle.
				setAttribMethod["SecType"] = 0;
				setAttribMethod["SecHndCount"] = 0;
				setAttribMethod["SecHandle"] = null;
				setAttribMethod["AttributeName"] = attributeName;
				// Every value is sent as text, whatever its type; for example, an integer 5
				// becomes "5".
				setAttribMethod["AttributeValue"] = value.ToString();

				using var result = biosAttributeInterface.InvokeMethod("SetAttribute", setAttribMethod, null);
				// Any non-zero Status counts as a failure, and its number goes into the message.
				if ((uint)result["Status"] != 0)
				{
					throw new DtpException($"SetAttribute failed with status {result["Status"]}");
				}
			}
			catch (ManagementException ex)
			{
				// Only ManagementException is wrapped here; the DtpException thrown by the status
				// check passes through unchanged.
				throw new DtpException("WMI exception encountered", ex);
			}
		}
	}

	/// <summary>
	/// Returns false, with a null attribute, when no row matches. A supplied mObj is used instead
	/// of the query result, but the query still runs.
	/// </summary>
	private bool GetEnumerationAttribute(string attributeName, out EnumerationAttribute attribute, ManagementObject? mObj = null)
	{
		attribute = null;
		using var resultEnumeration = DoManagementQuery($"SELECT * FROM {EnumerationClassPath} WHERE {nameof(BaseAttribute.AttributeName)}='{EscapeWql(attributeName)}'");
		// If the class has duplicate names, the first row returned is the one used.
		mObj ??= resultEnumeration?.FirstOrDefault();
		if (mObj == null) { return false; }

		var name = mObj[nameof(BaseAttribute.AttributeName)].ToString()!;
		var display = mObj[nameof(BaseAttribute.DisplayName)]?.ToString();
		var modifiers = mObj[nameof(BaseAttribute.Modifiers)]?.ToString();
		var valueModifiers = (mObj[nameof(EnumerationAttribute.ValueModifiers)] as string[])?.ToList();
		// A missing ReadOnly value reads as false.
		var readonly_ = ((bool?)mObj[nameof(BaseAttribute.ReadOnly)]).GetValueOrDefault();
		var help = GetAttributeHelpString(mObj[nameof(BaseAttribute.AttributeName)].ToString()!);
		// The null-forgiving operator only silences the compiler, so a missing value passes null
		// to the constructor.
		var defaultValue = mObj[nameof(BaseAttribute.DefaultValue)]?.ToString()!;
		var currentValue = mObj[nameof(BaseAttribute.CurrentValue)]?.ToString()!;
		var possibleValue = (mObj[nameof(EnumerationAttribute.PossibleValue)] as string[])?.ToList()!;

		attribute = new(name, display, modifiers, valueModifiers, readonly_, help, defaultValue, currentValue, possibleValue);
		return true;
	}
	
	private bool GetStringAttribute(string attributeName, out StringAttribute attribute, ManagementObject? mObj = null)
	{
		attribute = null;
		using var resultEnumeration = DoManagementQuery($"SELECT * FROM {StringClassPath} WHERE {nameof(BaseAttribute.AttributeName)}='{EscapeWql(attributeName)}'");
		mObj ??= resultEnumeration?.FirstOrDefault();
		if (mObj == null) { return false; 
		}

		// MinLength and MaxLength must be present and numeric. A null column throws
		// NullReferenceException, text such as "abc" throws FormatException, and neither is caught
		// by GetBiosAttribute.
		attribute = new(
			name: mObj[nameof(BaseAttribute.AttributeName)].ToString()!,
			display: mObj[nameof(BaseAttribute.DisplayName)]?.ToString(),
			modifiers: mObj[nameof(BaseAttribute.Modifiers)]?.ToString(),
			readonly_: ((bool?)mObj[nameof(BaseAttribute.ReadOnly)]).GetValueOrDefault(),
			help: GetAttributeHelpString(mObj[nameof(BaseAttribute.AttributeName)].ToString()!),
			defaultValue: mObj[nameof(BaseAttribute.DefaultValue)]?.ToString()!,
			currentValue: mObj[nameof(BaseAttribute.CurrentValue)]?.ToString()!,
			minLength: int.Parse(mObj[nameof(StringAttribute.MinLength)].ToString()!),
			maxLength: int.Parse(mObj[nameof(StringAttribute.MaxLength)].ToString()!));
		return true;
	}
	
	private bool GetIntegerAttribute(string attributeName, out IntegerAttribute attribute, ManagementObject? mObj = null)
	{
		attribute = null;
		using var resultEnumeration = DoManagementQuery($"SELECT * FROM {IntegerClassPath} WHERE {nameof(BaseAttribute.AttributeName)}='{EscapeWql(attributeName)}'");
		mObj ??= resultEnumeration?.FirstOrDefault();
		if (mObj == null) { return false; 
		}

		// Each numeric field goes through int.Parse, so a missing value throws
		// ArgumentNullException and text such as "10.5" throws FormatException.
		attribute = new(
			name: mObj[nameof(BaseAttribute.AttributeName)].ToString()!,
			display: mObj[nameof(BaseAttribute.DisplayName)]?.ToString(),
			modifiers: mObj[nameof(BaseAttribute.Modifiers)]?.ToString(),
			readonly_: ((bool?)mObj[nameof(BaseAttribute.ReadOnly)]).GetValueOrDefault(),
			help: GetAttributeHelpString(mObj[nameof(BaseAttribute.AttributeName)].ToString()!),
			defaultValue: int.Parse(mObj[nameof(BaseAttribute.DefaultValue)]?.ToString()!),
			currentValue: int.Parse(mObj[nameof(BaseAttribute.CurrentValue)]?.ToString()!),
			lowerbound: int.Parse(mObj[nameof(IntegerAttribute.LowerBound)]?.ToString()!),
			upperbound: int.Parse(mObj[nameof(IntegerAttribute.UpperBound)]?.ToString()!),
			scalarIncrement: int.Parse(mObj[nameof(IntegerAttribute.ScalarIncrement)]?.ToString()!));
		return true;
	}

	/// <summary>
	/// Wraps the searcher's results, filtered to ManagementObject, so callers can dispose them. The
	/// searcher itself is disposed before the lock is released.
	/// </summary>
	private DisposableEnumerable<ManagementObject>? DoManagementQuery(string query)
	{
		lock (_wmiLock)
		{
			using var searcher = new ManagementObjectSearcher(new ManagementScope(BiosAttributesNamespace), new SelectQuery(query));
			return new(searcher.Get()?.OfType<ManagementObject>());
		}
	}

	private static string? EscapeWql(string? value)
	{
		// Backslashes are doubled before quotes are escaped, so the escape backslashes this adds
		// are not doubled again. For example, a\b'c becomes a\\b\'c, which fits inside the
		// single-quoted WHERE literal.
		return value?.Replace("\\", "\\\\").Replace("'", "\\'");
	}

	private static string GetAttributeHelpString(string attributeName)
	{
		return "";
	}
}
