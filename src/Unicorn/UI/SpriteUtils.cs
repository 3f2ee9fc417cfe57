using UnityEngine;
using System;

namespace Unicorn.UI
{
	/// <summary>
	/// Helpers for passing sprite UV regions to shaders.
	/// </summary>
	public static class SpriteUtils
	{
		/// <summary>
		/// Returns a Vector4 with the origin of the sprite used for masking first
		/// then the size of the sprite in s, t coordinates;
		/// </summary>
		/// <param name="potionSpriteDef">Potion sprite def.</param>
		public static Vector4 CalculateSpriteRegion( this tk2dSpriteDefinition potionSpriteDef )
		{
			float minS = float.MaxValue;
			float maxS = float.MinValue;
			
			float minT = float.MaxValue;
			float maxT = float.MinValue;
			
			// With no UVs the result holds the float.MaxValue and float.MinValue starting values
			// instead of a region.
			for( int i = 0; i < potionSpriteDef.uvs.Length; ++i )
			{
				var s = potionSpriteDef.uvs[i].x;
				minS = Math.Min( s, minS );
				maxS = Math.Max( s, maxS );
				
				var t = potionSpriteDef.uvs[i].y;
				minT = Math.Min( t, minT );
				maxT = Math.Max( t, maxT );
			}
			
			return new Vector4( minS, minT, maxS - minS, maxT - minT );
		}
	}
}
