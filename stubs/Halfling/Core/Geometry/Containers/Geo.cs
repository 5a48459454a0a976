// Stand-in for the missing Halfling engine: Geo<TObject, TShape>, an object stored in a spatial container with its shape.
namespace Halfling.Geometry.Containers;

/// <summary>An object stored in a spatial container, with the shape it occupies and its key there.</summary>
public readonly struct Geo<TObject, TShape>
{
	public readonly TObject Object;
	public readonly TShape Shape;
	public readonly int Key;

	public Geo(TObject obj, TShape shape, int key)
	{
		Object = obj;
		Shape = shape;
		Key = key;
	}

	public void Deconstruct(out TObject obj, out TShape shape)
	{
		obj = Object;
		shape = Shape;
	}

	public override string ToString() => Object + " @ " + Shape;
}
