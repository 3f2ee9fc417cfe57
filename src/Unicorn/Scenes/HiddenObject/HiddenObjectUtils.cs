/*
 * Builds the item lists for a hidden-object scene from a JSON layout and a scene definition.
 * ParseLayoutJSON turns the layout into positioned HiddenObjects. GenerateHiddenObjectSets sorts
 * these by sprite id into display items, clue items that belong to the case, and a pool of find
 * candidates. It then takes a set number of find items from the pool, either at random through
 * RandomlyMoveElementsToSelectedItems or in layout order. The three ref lists are appended to and
 * never cleared.
 */
using System.Collections;
using System.Collections.Generic;
using MiniJSON;
using Rennelor.Tools;
using CMS;
using UnityEngine;

namespace Unicorn.Scenes.HiddenObject
{
    public class HiddenObjectUtils
    {
        public HiddenObjectUtils() { }

        public static List<HiddenObject> ParseLayoutJSON(string jsonString)
        {
            List<HiddenObject> hiddenObjectCollection = new List<HiddenObject>();

            // The layout must be an object whose "items" array holds objects with sprite_id,
            // x_position and y_position. Each entry becomes one HiddenObject in array order, so a
            // repeated sprite id yields two objects.
            Dictionary<string, object> json = Json.Deserialize(jsonString) as Dictionary<string, object>;
            var itemsList = json["items"] as IList;
            foreach(Dictionary<string, object> item in itemsList)
            {
                string spriteId = ParsingUtils.ParseString(item, "sprite_id");
                float xPos = ParsingUtils.ParseFloat(item, "x_position");
                float yPos = ParsingUtils.ParseFloat(item, "y_position");

                HiddenObject hiddenObject = new HiddenObject(spriteId, xPos, yPos);
                hiddenObjectCollection.Add(hiddenObject);
            }

            return hiddenObjectCollection;
        }

        public static void GenerateHiddenObjectSets(
            ref List<HiddenObject> allItemsToDisplay,
            ref List<HiddenObject> itemsToFind,
            ref List<HiddenObject> clues,
            TextAsset layoutAsset,
            HiddenObjectSceneDefinition hiddenObjectSceneDefinition,
            int starLevel,
            HiddenObjectScene.GameMode gameMode,
            CMS.Clue[] caseClues,
            bool shuffleItems = true)
        {
            // Every later step matches these parsed layout entries by sprite id.
            List<HiddenObject> cachedMapItems = ParseLayoutJSON(layoutAsset.text);
            HiddenObjectSceneItems itemsToDisplay = hiddenObjectSceneDefinition.ItemsToDisplay;
            HiddenObjectSceneItems itemsToFindForStarLevel = 
                HiddenObjectSceneDefinitionUtils.GetItemsFromStarsEarned(hiddenObjectSceneDefinition, starLevel);

            // For Timed mode, make the items we should find the same as the items we should display
            if (gameMode == HiddenObjectScene.GameMode.TimeAttack)
            {
                // In TimeAttack every displayed item is also a find candidate, whatever star level
                // is passed.
                itemsToFindForStarLevel = itemsToDisplay;
            }

            HashSet<string> displayItemSpriteIds = new HashSet<string>();
            HashSet<string> showClueSpriteIds    = new HashSet<string>();
            HashSet<string> showNoneClueSpriteIds = new HashSet<string>();
            HashSet<string> findItemSpriteIds    = new HashSet<string>();
            Dictionary<string, CMS.Clue> clueMap = new Dictionary<string, CMS.Clue>();

            // Get all items to display
            foreach(HiddenObjectSceneItem item in itemsToDisplay.Items)
            {
                displayItemSpriteIds.Add(item.SpriteId);
            }

            // Get all clue items, marking those that belong to the case
            foreach(HiddenObjectSceneClue sceneClue in hiddenObjectSceneDefinition.Clues)
            {
                foreach( CMS.Clue clue in caseClues )
                {
                    // A scene clue counts only when its Clue id matches one of the case's clues.
                    // The clue is then stored by sprite id, so a later match on the same sprite
                    // replaces it.
                    if( sceneClue.Clue != null && sceneClue.Clue.Id == clue.Id )
                    {
                        clueMap[ sceneClue.SpriteId ] = sceneClue.Clue;

                        showClueSpriteIds.Add(sceneClue.SpriteId);
                    }
                }

                // Every scene clue sprite, matched or not, is recorded here so that it can be
                // removed from the normal sets below.
                showNoneClueSpriteIds.Add( sceneClue.SpriteId );
            }

            foreach(HiddenObjectSceneItem item in itemsToFindForStarLevel.Items)
            {
                findItemSpriteIds.Add(item.SpriteId);
            }

            // Case 2019: don't view clue item as a regular find item
            displayItemSpriteIds.ExceptWith(showNoneClueSpriteIds);
            // After this, clue sprites never reach the display list or the find pool through the
            // normal paths. A matched clue is displayed only through the clue branch below, and an
            // unmatched clue sprite is not displayed at all.
            findItemSpriteIds.ExceptWith(showNoneClueSpriteIds);

            // Generate item sets
            List<HiddenObject> itemsToFindPool = new List<HiddenObject>();
            foreach(HiddenObject hiddenObject in cachedMapItems)
            {
                // Check for normal display item
                if(displayItemSpriteIds.Contains(hiddenObject.SpriteId))
                {
                    allItemsToDisplay.Add(hiddenObject);
                }

                // Check for clue
                if(showClueSpriteIds.Contains(hiddenObject.SpriteId))
                {
                    // The same HiddenObject instance goes into both allItemsToDisplay and clues,
                    // carrying its case clue.
                    hiddenObject.Clue = clueMap[ hiddenObject.SpriteId ];

                    allItemsToDisplay.Add(hiddenObject);
                    clues.Add(hiddenObject);
                }

                // Check for normal find item
                if(findItemSpriteIds.Contains(hiddenObject.SpriteId))
                {
                    itemsToFindPool.Add(hiddenObject);
                }
            }

            // Shuffle selected items to find from complete list
            int numItemsToFind = HiddenObjectSceneDefinitionUtils.CalculateNumberOfItemsToFind(hiddenObjectSceneDefinition, starLevel);

            // But subtract out how many clues we need since they count as the find item as well
            numItemsToFind -= clues.Count;

            // The clues count toward the total to find. If the definition asks for 8 at this star
            // level and 2 clues matched, 6 come from the pool. In TimeAttack the count is the pool
            // size less the clues, so a pool of 10 with 2 clues gives 8.
            if (gameMode == HiddenObjectScene.GameMode.TimeAttack)
            {
                // For timed mode, we want to view all of the items that exist on the map excluding any Clue items we've decided already
                numItemsToFind = itemsToFindPool.Count - clues.Count;
            }

            if ( shuffleItems )
            {
                RandomlyMoveElementsToSelectedItems( itemsToFindPool, itemsToFind, numItemsToFind );
            }
            else
            {
                // Without shuffling, the first numItemsToFind pool entries are taken in layout
                // order. GetRange throws if the count is negative or larger than the pool, whereas
                // the shuffle path returns nothing for a count of zero or less.
                itemsToFind.AddRange( itemsToFindPool.GetRange( 0, numItemsToFind ) );
            }
        }

        /// <summary>
        /// Moves count random elements out of fromList, which is mutated, into toList. Each element
        /// is inserted at a random index between 0 and the number already moved, so the result is
        /// shuffled at the front of toList. For count 3, the first goes to index 0, the second to 0
        /// or 1, and the third to 0, 1 or 2. The count must not exceed fromList.Count.
        /// </summary>
        public static void RandomlyMoveElementsToSelectedItems(List<HiddenObject> fromList, List<HiddenObject> toList, int count)
        {
            if (count <= 0)
            {
                return;
            }

            int numMovedElements = 0;
            for(int i = 0; i < count; ++i)
            {
                // Unity's integer Random.Range excludes its upper bound, so the source index is
                // always a valid list position and the insert index is at most numMovedElements.
                int indexTo = Random.Range(0, fromList.Count);
                int indexFrom = Random.Range(0, numMovedElements + 1);
                toList.Insert(indexFrom, fromList[indexTo]);
                fromList.RemoveAt(indexTo);

                ++numMovedElements;
            }
        }
    }
}
