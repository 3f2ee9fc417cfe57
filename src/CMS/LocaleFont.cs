/*
 * Declares locale fonts as plain asset bundle entries under locale_fonts, with a string-keyed
 * dictionary of them.
 */
using Rennelor;

using UnityEngine;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
    public class LocaleFontData : Dictionary<string, LocaleFont>
    {

    }

    [CMSKey("locale_fonts")]
    public class LocaleFont : AssetBundleDefinition
    {

    }
}
