/*
 * Shows an integer count, prefixed with "x" when UseMultiplier is set. A changed value is either
 * written at once or animated: the label scales to 1.2 and its _ReflectFaceColor tints toward
 * white over 0.2 seconds, the text swaps at the peak, then both ease back. The first animated
 * change clones the label material so the tint stays off the shared one, and Update reassigns that
 * clone if the renderer's material is replaced.
 */
using Rennelor.Tools.Extensions;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
	class PotionBrewingQuantity : MonoBehaviour
	{
		[SerializeField] private TMPro.TextMeshPro QuantityLabel;
		[SerializeField] private bool UseMultiplier;
		
		private Renderer _labelRenderer;
		private Material _labelMaterial;
		private Color _initialEnvMapColor;

		/// <summary>
		/// -1 makes the first SetQuantity with any non-negative value update the label.
		/// </summary>
		private int _quantity = -1;

		public int GetQuantity()
		{
			return _quantity;
		}

		public void SetQuantity(int value, bool instant)
		{
			if (_quantity != value)
			{
				_quantity = value;
				UpdateQuantity(instant);
			}
		}

		void Update()
		{
			if (_labelMaterial != null)
			{
				if (_labelRenderer.sharedMaterial != _labelMaterial)
				{
					_labelRenderer.material = _labelMaterial;
				}
			}
		}

		void UpdateQuantity(bool instant)
		{
			if (instant)
			{
				UpdateQuantityText();
			}
			else
			{
				if (_labelMaterial == null)
				{
					_labelRenderer = QuantityLabel.GetComponent<Renderer>();
					Material originalMat = _labelRenderer.sharedMaterial;
					_initialEnvMapColor = originalMat.GetColor("_ReflectFaceColor");
					_labelMaterial = Instantiate(originalMat);
				}

				LeanTween.value(gameObject, 0, 1, 0.2f).setOnUpdate(value =>
					{
						SetChangeEffect(value);
					}).setEase(LeanTweenType.easeInOutSine)
					.setOnComplete(() =>
					{
						UpdateQuantityText();
						LeanTween.value(gameObject, 1, 0, 0.2f).setOnUpdate(value => { SetChangeEffect(value); }).setEase(LeanTweenType.easeInOutSine);
					});
			}
		
		}

		void SetChangeEffect(float t)
		{
			float scale = 1 + (0.2f * t);
			gameObject.transform.localScale = new Vector3(scale, scale, 1);
			Color newColor = Color.Lerp(_initialEnvMapColor, Color.white, t);
			_labelMaterial.SetColor("_ReflectFaceColor", newColor);
		}

		void UpdateQuantityText()
		{
			string prefix = UseMultiplier ? "x" : string.Empty;
			QuantityLabel.text = prefix + _quantity.ToString();
		}
	}
}
