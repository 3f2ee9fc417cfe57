/*
 * Source image plus per-piece masks and overlap masks, filled by JigsawScene.
 */
using UnityEngine;

public class JigsawTextures
{
	public Texture2D Source;
	public Texture2D[] Masks;
	public Texture2D[] OverlapMasks;
}
