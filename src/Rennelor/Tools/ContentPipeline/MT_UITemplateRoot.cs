/*
 * Component holding whole-template settings for the UI template build: ignored layer names, Z
 * range for layers, atlas size, texture compression, alpha, padding, rotation and square options.
 * As with the per-layer markup, Awake logs an error if it runs in a game scene.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Rennelor.Tools.ContentPipeline
{
	public class MT_UITemplateRoot : MonoBehaviour {
		public List<string> IgnoreLayerNames;
		public float LayerMinZ;
		public float LayerMaxZ;
		public bool AllowMultipleAtlases;
		public int MaxTextureSize;
		public tk2dSpriteCollection.TextureCompression TextureCompression = tk2dSpriteCollection.TextureCompression.Compressed;
		public bool PremultipliedAlpha;
		public int PadAmount;
		public bool DisableRotation;
		
		public bool ForceSquare;
		
		void Awake()
		{
			Debug.LogError("Looks like you are using a UI Template in your game scene! This template conponent is part of the UI build process. Please see : Content Pipeline.");
		} 
	}


}
