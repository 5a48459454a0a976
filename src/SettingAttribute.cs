/*
 * Marks properties as settings, with an optional Name and WriteToLog defaulting to true.
 */
namespace Garvetix
{
    [AttributeUsage(AttributeTargets.Property)]
    class SettingAttribute : Attribute
    {
        public string Name { get; set; }
        public bool WriteToLog { get; set; } = true;
    }
}
