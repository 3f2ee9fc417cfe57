using System.Collections.Generic;

/// <summary>
/// Works out which content bundles the player's case progress needs, and picks the thumbnail or
/// identifier bundle that serves a given beast or case.
/// </summary>
public class BeastFilesUtils
{
    /// <summary>
    /// Fetch all AssetBundleDefinitions relevant to the content the player has unlocked through CaseAction EnableBeastIdentification.
    /// </summary>
    public static List<CMS.AssetBundleDefinition> DetermineDependenciesAllUnlockedCases()
    {
        List<CMS.AssetBundleDefinition> reqDependencies = new List<CMS.AssetBundleDefinition>();
        // Passing true also pulls in cases with any completed element and the currently open case,
        // not only those whose beast is identified.
        DetermineDependencies(reqDependencies, true);

        return reqDependencies;
    }

    public static void DetermineDependencies(List<CMS.AssetBundleDefinition> output)
    {
        // Only cases whose beast is already identified count here; partly played cases are left
        // out.
        DetermineDependencies(output, false);
    }

    /// <summary>
    /// Bundle definitions are keyed by Path, so a path that turns up twice makes Dictionary.Add
    /// throw; that happens if a thumbnail bundle shares a path with a beast.
    /// Results are appended to output, which is never cleared first.
    /// </summary>
    public static void DetermineDependencies(List<CMS.AssetBundleDefinition> output, bool anyCase)
    {
        //bundle path to def should be unique, since it is the unique url used to retrieve the asset from cache or server
        Dictionary<string, CMS.AssetBundleDefinition> reqDependencies = new Dictionary<string, CMS.AssetBundleDefinition>();

        HashSet<CMS.Beast> requiredBeasts = new HashSet<CMS.Beast>();  //needs to be a set, so we check identical instances of host-based defs
        HashSet<CMS.Case> requiredCases = new HashSet<CMS.Case>();  //needs to be a set, so we check identical instances of host-based defs
        HashSet<CMS.Identifier> requiredIdentifiers = new HashSet<CMS.Identifier>();

        //find out the beasts and thumbnails required by this subscriber
        foreach (CMS.Case caseDef in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.CaseSettings.CaseSequence)
        {
            //if we currently have this case unlocked
            if ( anyCase == true && Rennelor.MonoBehaviourSingleton<MainController>.Instance.User.AreAnyCaseElementsComplete( caseDef ) == true
                || anyCase == true && Rennelor.MonoBehaviourSingleton<MainController>.Instance.User.GetCurrentOpenCase() == caseDef //current open Case may not be complete, but still need to be cached
                || Unicorn.CaseManagerUtils.CalculateIsBeastIdentified(caseDef) == true )
            {
                // The && binds tighter than ||, so anyCase gates only the first two tests; an
                // identified beast always qualifies its case.
                requiredCases.Add( caseDef );

                //grab up the beast def from the case's BeastIdentification action
                foreach (CMS.CaseElement caseElement in caseDef.CaseFlow)
                {
                    if (caseElement.CaseAction.BeastIdentificationDefinition != null)
                    {
                        CMS.Beast beast = caseElement.CaseAction.BeastIdentificationDefinition.CorrectBeast;
                        requiredBeasts.Add(beast);
                        // Throws if CorrectBeast is null.
                        reqDependencies[beast.Path] = beast;

                        foreach (CMS.Identifier identifier in caseElement.CaseAction.BeastIdentificationDefinition.Identifiers)
                        {
                            requiredIdentifiers.Add( identifier );
                        }
                    }
                }
            }
        }

        //figure out which thumbnails and identifier bundles are appropriate for this set of cases/beasts
        {
            CMS.BeastThumbnail defaultThumbnail = null;
            foreach (KeyValuePair<string, CMS.BeastThumbnail> thumbnailDefEntry in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.BeastThumbnailData)
            {
                if (thumbnailDefEntry.Value.Default)
                {
                    defaultThumbnail = thumbnailDefEntry.Value;
                }

                //find out of this def will service the required beasts

                //we need to check that we don't add an identical content for identical defs...
                //need to store def in the Instance, since the Path wont be unique (due to the _lang sufixxed)
                HashSet<CMS.Beast> beastsForThis = new HashSet<CMS.Beast>(thumbnailDefEntry.Value.Beasts);
                // Only beasts not yet served by an earlier thumbnail def are matched, because
                // served beasts are removed below; the first def in dictionary order wins.
                beastsForThis.IntersectWith(requiredBeasts);
                if (beastsForThis.Count > 0)
                {
                    reqDependencies.Add(thumbnailDefEntry.Value.Path, thumbnailDefEntry.Value);
                    // Whatever remains in requiredBeasts after the loop has no specific thumbnail
                    // and falls back to the default.
                    requiredBeasts.ExceptWith(beastsForThis);
                }
            }

            //add the 'default' data, if necessary
            if (defaultThumbnail != null && requiredBeasts.Count > 0)
            {
                // If several defs are flagged Default, the last one enumerated is used. With no
                // default, unserved beasts get no thumbnail bundle.
                reqDependencies[defaultThumbnail.Path] = defaultThumbnail;
            }

            //figure out which thumbnails and identifier bundles are appropriate for this set of cases/beasts
            {
                CMS.IdentifierBundle defaultIdentifierBundle = null;
                foreach (KeyValuePair<string, CMS.IdentifierBundle> identifierBundleDefEntry in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.IdentifierBundleData)
                {
                    if (identifierBundleDefEntry.Value.Default)
                    {
                        defaultIdentifierBundle = identifierBundleDefEntry.Value;
                    }

                    //find out of this def will service the required beasts

                    //we need to check that we don't add an identical content for identical defs...
                    //need to store def in the Instance, since the Path wont be unique (due to the _lang sufixxed)
                    HashSet<CMS.Case> casesForThis = new HashSet<CMS.Case>(identifierBundleDefEntry.Value.Cases);
                    // Same first-match-wins scheme as thumbnails, keyed on cases instead of
                    // beasts.
                    casesForThis.IntersectWith(requiredCases);
                    if (casesForThis.Count > 0)
                    {
                        reqDependencies.Add(identifierBundleDefEntry.Value.Path, identifierBundleDefEntry.Value);
                        requiredCases.ExceptWith(casesForThis);
                    }
                }

                //add the 'default' data, if necessary
                if (defaultIdentifierBundle != null && requiredCases.Count > 0)
                {
                    // Adds the default bundle only when some required case was left unserved.
                    reqDependencies[defaultIdentifierBundle.Path] = defaultIdentifierBundle;
                }
            }

            // Dictionary enumeration order is not guaranteed, so callers must not rely on the
            // order of output.
            foreach (KeyValuePair<string, CMS.AssetBundleDefinition> dep in reqDependencies)
            {
                output.Add(dep.Value);
            }
        }
    }

    /// <summary>
    /// Check if current beasts/thumbnails required by player case progress are cached.
    /// </summary>
    public static bool AllAssetsCached()
    {
        bool missingAsset = false;
        List<CMS.AssetBundleDefinition> reqDependencies = new List<CMS.AssetBundleDefinition>();
        // Uses the identified-beasts-only set, so in-progress cases are not checked here.
        DetermineDependencies(reqDependencies);
        
        for (int i = 0, cnt = reqDependencies.Count; i < cnt; ++i)
        {
            // A bundle shipped in StreamingAssets counts as present even if it is not in the
            // cache.
            if (reqDependencies[i].IsBundleInStreamingAssets() == false && reqDependencies[i].IsBundleCached() == false)
            {
                missingAsset = true;
                break;
            }
        }


        // An empty dependency list returns true.
        return !missingAsset;
    }

    public static CMS.BeastThumbnail FindBeastThumbnail(CMS.Beast beast)
    {
        CMS.BeastThumbnail bestThumb = null;
        CMS.BeastThumbnail defaultThumbOfLang = null;
        foreach( KeyValuePair<string, CMS.BeastThumbnail> thumbnailDefEntry in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.BeastThumbnailData )
        {
            if (thumbnailDefEntry.Value.Default)
            {
                defaultThumbOfLang = thumbnailDefEntry.Value;
            }

            // Unlike DetermineDependencies, the last matching def wins here, so the two can pick
            // different bundles if a beast appears in several defs.
            if( System.Array.IndexOf( thumbnailDefEntry.Value.Beasts, beast ) != -1 )
            {
                bestThumb = thumbnailDefEntry.Value;
            }
        }

        if( bestThumb == null )
        {
            // May be null if no def matches and none is flagged Default.
            return defaultThumbOfLang;
        }
        return bestThumb;
    }

    public static CMS.IdentifierBundle FindIdentifierBundle(CMS.Case caseDef)
    {
        CMS.IdentifierBundle bestBundle = null;
        CMS.IdentifierBundle defaultBundleOfLang = null;
        foreach (KeyValuePair<string, CMS.IdentifierBundle> bundleEntry in Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.IdentifierBundleData)
        {
            if (bundleEntry.Value.Default)
            {
                defaultBundleOfLang = bundleEntry.Value;
            }

            // The last matching def wins, the same way as in FindBeastThumbnail.
            if (System.Array.IndexOf(bundleEntry.Value.Cases, caseDef) != -1)
            {
                bestBundle = bundleEntry.Value;
            }
        }

        if (bestBundle == null)
        {
            return defaultBundleOfLang;
        }
        return bestBundle;
    }
}
