using Rennelor.Tools;

namespace CMS
{
	[CMSKey("jigsaw_scene_settings")]
	public class JigsawSceneSettings : CMSDataGroup
	{
		/// <summary>
		/// Distance within which a piece snaps to its place.
		/// </summary>
		[CMSField("autofit_tolerance")]
		public float AutofitTolerance { get; private set; }

		/// <summary>
		/// Full range, in degrees, of the random tilt given to each piece.
		/// </summary>
		[CMSField("random_piece_rotation")]
		public float RandomPieceRotation { get; private set; }

		/// <summary>
		/// Full ranges of the random start offsets, in hundredths of a world unit.
		/// </summary>
		[CMSField("random_piece_offset_x")]
		public float RandomPieceOffsetX { get; private set; }

		[CMSField("random_piece_offset_y")]
		public float RandomPieceOffsetY { get; private set; }
	}
}
