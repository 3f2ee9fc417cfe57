using CMS;

namespace Unicorn.Scenes.HiddenObject {
    /// <summary> 
    /// HiddenObject - independent data class so that it can be shared between HowToScene and HiddenObjectsSceneController scripts
    /// also it makes it easier and cleaner to check the content of a thrown error on live if any was thrown
    /// </summary>
    public class HiddenObject
    {
        /// <summary>
        /// For hidden objects, each defined sprite on our Atlas. For puzzles, our defined pieces
        /// </summary>
        public string SpriteId
        {   get; private set;
        }

        /// <summary>
        /// also - could be the x position of the pieces within the puzzle
        /// </summary>
        public float XPosition
        {   get; private set;
        }

        /// <summary>
        /// Also - could be the Y position of the pieces within the puzzle
        /// </summary>
        public float YPosition
        {   get; private set;
        }

        /// <summary>
        /// Unlike the other properties this one is publicly settable, so the clue may be assigned
        /// after construction.
        /// </summary>
        public Clue Clue
        {   get; set;
        }

        public HiddenObject(string spriteId, float xPosition, float yPosition)
        {
            SpriteId = spriteId;
            XPosition = xPosition;
            YPosition = yPosition;
        }
    }
}
