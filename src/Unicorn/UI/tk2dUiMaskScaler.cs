/*
 * Sizes a tk2dUIMask to fill the z gap between a back and a front transform, inset by Padding at
 * each end. It rebuilds the mask on Awake and whenever either transform is replaced, and
 * ExecuteInEditMode makes this run in the editor as well.
 */
using UnityEngine;
using Rennelor.Tools.Extensions;

namespace Unicorn.UI
{
	[ExecuteInEditMode]
	class tk2dUiMaskScaler : MonoBehaviour
	{
		/// <summary>
		/// The mask depth is positive only when Back's z exceeds Front's z by more than twice
		/// Padding.
		/// </summary>
		[SerializeField] private Transform Back;
		[SerializeField] private Transform Front;

		[SerializeField] private tk2dUIMask Mask;
		[SerializeField] private float Padding;

		private void Awake()
		{
			this.UpdateScale();
		}

		public void SetFront(Transform transform)
		{
			this.Front = transform;
			this.UpdateScale();
		}

		public void SetBack(Transform transform)
		{
			this.Back = transform;
			this.UpdateScale();
		}

		/// <summary>
		/// Places the mask Padding in front of Back along z, with a depth equal to the gap minus
		/// twice Padding. For example, back z 10, front z 2 and padding 1 give position 9 and depth
		/// 6. Does nothing until both transforms are set.
		/// </summary>
		private void UpdateScale()
		{
			if (this.Back == null || this.Front == null)
			{
				return;
			}

			var backZ = this.Back.position.z;
			var frontZ = this.Front.position.z;
			var zDiff = backZ - frontZ;
			var maskZPos = backZ - this.Padding;
			var maskDepth = zDiff - (this.Padding * 2.0f);

			Mask.depth = maskDepth;
			Mask.transform.position = Mask.transform.position.WithZ(maskZPos);
			// Build runs after the depth and position are set, so the rebuilt mask uses both new
			// values.
			Mask.Build();

		}
	}
}
