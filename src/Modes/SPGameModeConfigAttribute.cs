/*
 * Marks a class as a single-player game mode, carrying its ID, localized name and description
 * keys, sort position, and the name of a static property that supplies its large icon.
 */
using Garvetix.Localization;
using Halfling.Graphics;
using System;

namespace Garvetix.Modes {
  [AttributeUsage(AttributeTargets.Class)]
  class SPGameModeConfigAttribute : Attribute {
    public string ID { get; }
    public KeyString NameKey { get; }
    public KeyString DescriptionKey { get; }
    public string LargeIconProperty { get; }
    /// <summary>
    /// The only settable member, so it can be given as a named argument; SPModes sorts modes by it
    /// in ascending order.
    /// </summary>
    public int SortOrder { get; set; }

    public SPGameModeConfigAttribute(string id, string nameKey, string descriptionKey, string largeIconProperty) {
      ID = id;
      NameKey = new KeyString(nameKey);
      DescriptionKey = new KeyString(descriptionKey);
      LargeIconProperty = largeIconProperty;
    }


    /// <summary>
    /// Reads the named public property with a null target, so it must be static and hold an
    /// ISprite.
    /// </summary>
    public ISprite GetLargeIcon(Type attributedType) {
      var iconProperty = attributedType.GetProperty(LargeIconProperty);
      return (ISprite)iconProperty.GetValue(null)!;
    }
  }
}
