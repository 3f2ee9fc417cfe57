/*
 * Defines CMS groups of hidden object scene items, each group referencing item entries that pair a
 * sprite id with the name shown in the item list. Group validation compares item pairs for a
 * repeated id, sprite id or display name. It logs errors for ids and sprites and a warning for
 * names.
 */
using Rennelor;
using UnityEngine;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
    public class HiddenObjectSceneItemsData : Dictionary<string, HiddenObjectSceneItems>
    {

    }

    [CMSKey("hidden_object_scene_items")]
    public class HiddenObjectSceneItems : CMSDataGroup
    {
        [CMSReference]
        [CMSField("item_group")]
        public HiddenObjectSceneItem[] Items { get; set; }

        // --- ICMSDataVerification --- //

        public override void ValidateData()
        {
            // Compares each unordered pair once, since the inner index starts after the outer one,
            // e.g. 45 comparisons for 10 items.
            for (int i = 0, size = Items.Length; i < size; ++i)
            {
                for (int j = i + 1, _size = Items.Length; j < _size; ++j)
                {
                    if (i != j)
                    {
                        if (Items[i].Id == Items[j].Id)
                        {
                            Debug.LogErrorFormat("CMS Validation: Two instances of item '{0}' in hidden object scene items group '{1}'", Items[i].Id, Id);
                        }
                        else if (Items[i].SpriteId == Items[j].SpriteId)
                        {
                            Debug.LogErrorFormat("CMS Validation: Two instances of items with SpriteId '{0}' in hidden object scene items group '{1}'", Items[i].SpriteId, Id);
                        }
                        else if (Items[i].DisplayName == Items[j].DisplayName)
                        {
                            //error here: these names have to be unique for clues
                            Debug.LogWarningFormat("CMS Validation: Two items with the same description '{0}' and '{1}' in hidden object scene items group '{2}'", Items[i].Id, Items[j].Id, Id);
                        }
                    }
                }
            }
        }
    }

    #region HiddenObjectSceneItem

    public class HiddenObjectItemsData : Dictionary<string, HiddenObjectSceneItem>
    {

    }

    [CMSKey("hidden_object_items")]
    public class HiddenObjectSceneItem : CMSDataGroup
    {
        [CMSField("sprite_id")]
        public string SpriteId { get; private set; }

        // The name of the item in the hidden object scene item list
        [CMSField("display_name")]
        public string DisplayName { get; private set; }
    }

    #endregion
}
