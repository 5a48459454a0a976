namespace Garvetix.Ships.Parts;

// Dummy class so that we can use ID<PartCategory>
internal class PartCategory
{
	private PartCategory() { }
}
