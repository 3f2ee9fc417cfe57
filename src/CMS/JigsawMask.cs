using System.Linq;
using Rennelor;
using UnityEngine;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Rennelor.Tools;
using CMS;

namespace CMS
{
    public class JigsawMaskData : Dictionary<string, JigsawMask>
    {

    }

    /// <summary>
    /// A puzzle's full set of pieces. Together they cover the whole image.
    /// </summary>
    [CMSKey("jigsaw_mask")]
    public class JigsawMask : CMSDataGroup
    {
        // This will be the data this gets updated from whenever there's an update for this
        // It will list all of the pieces associated with this puzzle (which signifies the entire image)
        [CMSField("mask_pieces")]
        public JigsawPieceDefinition[] MaskPieces { get; private set; }
    }
}
