namespace Garvetix.Ships.Parts.Logic;

/// <summary>
/// How several input values are combined into one.
/// </summary>
internal enum MultiValueMode
{
	Add,
	Multiply,
	Min,
	Max,
}
