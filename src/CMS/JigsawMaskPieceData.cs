using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
	public class JigsawMaskPieceData : Dictionary<string, JigsawMaskPiece>
	{
	}

	/// <summary>
	/// One piece shape; pieces refer to each other by it.
	/// </summary>
	[CMSKey("jigsaw_mask_piece")]
	public class JigsawMaskPiece : CMSDataGroup
	{
	}
}
