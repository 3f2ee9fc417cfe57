using System;
using System.Collections.Generic;

using Rennelor;
using UnityEngine;

using Newtonsoft.Json.Linq;
using Rennelor.Tools;

namespace CMS
{
    #region IdentifierBundleData

    public class IdentifierBundleData : Dictionary<string, IdentifierBundle>
    {

    }

    /// <summary>
    /// A downloadable bundle grouping cases. Default marks it as part of the initial download.
    /// </summary>
    [CMSKey("identifier_bundles")]
    public class IdentifierBundle : AssetBundleDefinition
    {
        // Does the download of this bundle occur in the initial download?
        [CMSField("default")]
        public bool Default { get; private set; }

        // The list of identifiers is hard-coded into the client, to create rules on case loading etc.
        // Unlike Hidden Object Scenes and Locations, which can be freely added to the game download,
        // the names of cases must matter to the client, and requires a client update to come in.

        [CMSField("cases")]
        [CMSReference]
        public Case[] Cases { get; private set; }

    }

    #endregion

    #region Identifier

    public class IdentifiersData : Dictionary<string, Identifier>
    {

    }

    /// <summary>
    /// A named identifier with the sprite that lights up for it. SpriteId may be left unset in
    /// data.
    /// </summary>
    [CMSKey("identifiers")]
    public class Identifier : CMSDataGroup
    {
        [CMSField("name")]
        public String Name { get; private set; }

        // id of the sprite to light up for this identifier
        // this can be a little hard to figure out, so it's best to leave it null, and update it manually to the right value later
        [CMSField("sprite_id")]
        public string SpriteId { get; private set; }
    }

    #endregion
}
