namespace Unicorn.Graphics
{
	using UnityEngine;

	/// <summary>
	/// A little script for a soft reveal with a noise texture.
	/// </summary>
	public class DissolveEffect : MonoBehaviour
	{
		#region Members
		[SerializeField]
		private Vector2 Speed = new Vector2(-0.1f, -0.15f);

		/// <summary>
		/// This is a per-instance copy of the shared material, so changing the mask transform never
		/// edits the asset.
		/// </summary>
		private Material _material = null;
		private Vector2 _scale;
		private Vector2 _offset;
		#endregion Members

		#region methods
		void Awake()
		{
			var renderer = GetComponent<Renderer>();

			//split material, so the asset is untouched
			_material = new Material(renderer.sharedMaterial);
			renderer.material = _material;

			//change the mask stuff
			//calculate mask scale, so it fits the frame
			if(_material.HasProperty("_MaskTex")){
				var mask = _material.GetTexture("_MaskTex");
				// Screen size is read once here, so a later resize keeps the old scale. If the
				// material has no _MaskTex, the scale stays zero.
				_scale = new Vector2((float)Screen.width / (float)mask.width, (float)Screen.height / (float)mask.height);
			}

			//Reset the offset matrix
			if(_material.HasProperty("_MaskTransform")){
				_material.SetMatrix ("_MaskTransform",Matrix4x4.identity);
			}
		}

		void OnDestroy()
		{
			// The copy was created in Awake and belongs only to this component, so it is freed
			// here.
			DestroyImmediate(_material);
		}

		void Update()
		{
			//calculate the offset
			_offset += Speed * Time.deltaTime;
			// The offset keeps accumulating, so the mask scrolls steadily at Speed units per
			// second.
			var transform = Matrix4x4.TRS(new Vector3(_offset.x, _offset.y, 0), Quaternion.identity, _scale);
			_material.SetMatrix ("_MaskTransform", transform);
		}
		#endregion methods
	}
}
