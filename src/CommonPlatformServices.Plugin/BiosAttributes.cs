using System.Collections.Generic;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Core;

/// <summary>
/// A BIOS attribute as the BIOS attributes WMI namespace describes it.
/// </summary>
public abstract class BaseAttribute : IBiosAttribute
{
	protected BaseAttribute(string name, string? display, string? modifiers, bool readonly_, string help, object defaultValue, object currentValue)
	{
		AttributeName = name;
		DisplayName = display;
		Modifiers = modifiers;
		ReadOnly = readonly_;
		Help = help;
		DefaultValue = defaultValue;
		CurrentValue = currentValue;
	}

	public string AttributeName { get; }
	public string? DisplayName { get; }
	public string? Modifiers { get; }
	public bool ReadOnly { get; }
	public string Help { get; }
	public object DefaultValue { get; }
	public object CurrentValue { get; }

	public bool Validate(object value) => !ReadOnly && IsValid(value.ToString() ?? "");

	/// <summary>
	/// Whether the value keeps the rule of this kind of attribute.
	/// </summary>
	protected abstract bool IsValid(string value);
}

/// <summary>
/// An attribute whose value is one of its possible values.
/// </summary>
public class EnumerationAttribute(string name, string? display, string? modifiers, List<string>? valueModifiers, bool readonly_, string help,
	string defaultValue, string currentValue, List<string> possibleValue)
	: BaseAttribute(name, display, modifiers, readonly_, help, defaultValue, currentValue)
{
	public List<string>? ValueModifiers { get; } = valueModifiers;
	public List<string> PossibleValue { get; } = possibleValue;

	protected override bool IsValid(string value) => PossibleValue.Contains(value);
}

/// <summary>
/// An attribute whose value is an integer within its bounds, a whole number of increments above the lower bound.
/// </summary>
public class IntegerAttribute(string name, string? display, string? modifiers, bool readonly_, string help,
	int defaultValue, int currentValue, int lowerbound, int upperbound, int scalarIncrement)
	: BaseAttribute(name, display, modifiers, readonly_, help, defaultValue, currentValue)
{
	public int LowerBound { get; } = lowerbound;
	public int UpperBound { get; } = upperbound;
	public int ScalarIncrement { get; } = scalarIncrement;

	protected override bool IsValid(string value) =>
		int.TryParse(value, out var number) && number >= LowerBound && number <= UpperBound
		&& (ScalarIncrement <= 0 || (number - LowerBound) % ScalarIncrement == 0);
}

/// <summary>
/// An attribute whose value is a string within its lengths.
/// </summary>
public class StringAttribute(string name, string? display, string? modifiers, bool readonly_, string help,
	string defaultValue, string currentValue, int minLength, int maxLength)
	: BaseAttribute(name, display, modifiers, readonly_, help, defaultValue, currentValue)
{
	public int MinLength { get; } = minLength;
	public int MaxLength { get; } = maxLength;

	protected override bool IsValid(string value) => value.Length >= MinLength && value.Length <= MaxLength;
}
