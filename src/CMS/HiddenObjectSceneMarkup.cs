/*
 * Declares CMS entries under hidden_object_scene_markup, each holding one asset definition for its
 * JSON data, plus a string-keyed dictionary of them.
 */
using System.Collections.Generic;
using Rennelor;
using UnityEngine;

using Newtonsoft.Json.Linq;
using Rennelor.Tools;

namespace CMS
{
    public class HiddenObjectSceneMarkupData : Dictionary<string, HiddenObjectSceneMarkup>
    {

    }

    [CMSKey("hidden_object_scene_markup")]
    public class HiddenObjectSceneMarkup : CMSDataGroup
    {
        [CMSField("json_data")]
        public GamefuelAssetDefinition JsonData { get; private set; }
    }
}
