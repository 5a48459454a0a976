/*
 * Marks a property as supplying input entries; it carries no data.
 */
namespace Garvetix.Input
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class DynamicCustomInputsAttribute : Attribute
    {
        public DynamicCustomInputsAttribute()
        { }
    }
}
