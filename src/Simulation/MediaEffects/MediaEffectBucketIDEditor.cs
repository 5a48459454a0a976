/*
 * Default editor for bucket IDs: shows a drop list of bucket names in their loaded order and
 * returns the ID at the chosen index.
 */
using System.Reflection;
using Garvetix.Data;
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;

namespace Garvetix.Simulation.MediaEffects;

using BucketID = Garvetix.Data.ID<MediaEffectBucketsRules>;

[DefaultEditor]
internal class MediaEffectBucketIDEditor : EditorBase<BucketID>
{
    protected override BucketID OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, BucketID curValue, string curPath, EditorFlags flags)
    {
        var names = GameApp.Rules.EffectBuckets.BucketNamesInOrder;

        var curIndex = names.IndexOf(curValue.ToString());

        gui.DropList(names, ref curIndex,
            EditorHelpers.ReadOnly(flags));

        // IndexOf gives -1 when the current value is not a known name, so the value comes back
        // unchanged; the lookup relies on both ordered lists sharing indexes.
        if (curIndex < 0)
        {
            return curValue;
        }
        else
        {
            return GameApp.Rules.EffectBuckets.BucketsInOrder[curIndex];
        }
    }
}
