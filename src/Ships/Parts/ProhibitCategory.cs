namespace Garvetix.Ships.Parts;

// Dummy class so that we can use ID<ProhibitCategory>
internal class ProhibitCategory
{
	private ProhibitCategory() { }
}
