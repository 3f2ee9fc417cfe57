/*
 * Maps CMS ids to the Beast definitions loaded from the CMS.
 */
using System.Collections.Generic;
using Rennelor.Tools;
using UnityEngine;

namespace CMS
{
    public class BeastData : Dictionary<string, Beast>
    {
    }
}
