/*
 * Holds one or more float values for a part stat. A single field or reference node becomes a
 * one-element array, and any other node is read as a float array.
 */
using Garvetix;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Ships.Parts;

internal class PartStatValues
{
	public readonly float[] Values;

	public PartStatValues(params float[] values)
	{
		Values = values;
	}

	[ObjectTextConstructor]
	public PartStatValues(ObjectTextSerializer s, Halfling.ObjectText.IOTNode node)
	{
		if (node is Halfling.ObjectText.OTFieldNode || node is Halfling.ObjectText.OTReferenceNode)
		{
			Values = new[] { s.Read<float>(node) };
		}
		else
		{
			Values = s.Read<float[]>(node);
		}
	}
}
