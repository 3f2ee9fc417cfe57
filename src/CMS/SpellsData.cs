/*
 * Maps ids to Spell records from the spells CMS key, each pairing a resource id with the name
 * shown to players.
 */
using System.Collections.Generic;

namespace CMS
{
    public class SpellsData : Dictionary<string, Spell>
    {
    }

    [Rennelor.Tools.CMSKey("spells")]
    public class Spell : Rennelor.Tools.CMSDataGroup
    {
        [Rennelor.Tools.CMSField("resource_id")]
        public string ResourceId { get; private set; }

        [Rennelor.Tools.CMSField("display_name")]
        public string DisplayName { get; private set; }
    }
}
