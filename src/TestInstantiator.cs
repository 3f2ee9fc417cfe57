/*
 * Loads the "MapSections/section_001" asset bundle on start, instantiates its first asset, and
 * then unloads the bundle. A helper can search loaded assets for a sprite collection named
 * potion_workshop and apply one of its sprites to the serialized tk2dSprite.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Unicorn;

public class TestInstantiator : MonoBehaviour
{
    [SerializeField]
    public tk2dSprite sprite;
    
    IEnumerator Start()
    {
        var url = AssetBundleUtils.GetAssetBundleFileUrl("MapSections/section_001");
        // The cache is keyed by URL and version. With version 0, a bundle already cached under
        // this URL is reused instead of downloaded again.
        var www = WWW.LoadFromCacheOrDownload(url, 0);
        yield return www;

        var allAssets = www.assetBundle.LoadAllAssets();
        var gameObject = Instantiate(allAssets[0]);
		// With false, only the bundle's own data is released; the instance and assets already
		// loaded from it stay alive.
		www.assetBundle.Unload(false);
    }

    void LoadHiddenObjectSpriteCollection(Object[] allAssets)
    {
        //Unpack
        Object spriteCollectionData = null;
        foreach(var asset in allAssets)
        {
            if(asset.name == "potion_workshop")
            {
                spriteCollectionData = asset;
                break;
            }
        }

        // Only the first asset named potion_workshop is used. The cast below throws if that asset
        // is not a GameObject.
        if(spriteCollectionData != null)
        {
            //Load
            var asset = (GameObject)Instantiate(spriteCollectionData);
            var spriteCollection = asset.GetComponent<tk2dSpriteCollectionData>();

            //Set
            sprite.SetSprite(spriteCollection, "bertie_beans_png"); 
        }
        else
        {
            Debug.LogWarning("Unable to find sprite collection data in asset bundle");
        }
    }
}
