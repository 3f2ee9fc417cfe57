using Rennelor;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Rennelor.Tools;

namespace CMS
{
    /// <summary>
    /// One puzzle piece: its mask, the pieces it joins to, and the mask shown while dragging.
    /// </summary>
    public class JigsawPieceDefinition : CMSDataCollection
    {
        [CMSField("mask_piece")]
        [CMSReference]
        public JigsawMaskPiece MaskPiece { get; private set; }

        // This defines the puzzle pieces that will join correctly to this puzzle
        [CMSField("connections")]
        [CMSReference]
        public JigsawMaskPiece[] Connections { get; private set; }

        // Defines the puzzle that should be displayed while we are dragging this thing around
        [CMSReference]
        [CMSField("overlap_mask_piece")]
        public JigsawMaskPiece OverlapMaskPiece { get; private set; }
        
        /// <summary>
        /// When true, taps use the piece's bounding box rather than its mask shape.
        /// </summary>
        [CMSField("use_bounding_box_hit_area")]
        public bool UseBoundingBoxHitArea { get; private set; }
    }
}
