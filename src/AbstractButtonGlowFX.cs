/*
 * Attaches a glow prefab loaded from Resources to a button and sizes each of its sprites to the
 * button's mesh bounds. Setup runs in Awake unless SpawnOnAwake is off, in which case
 * SpawnAndSetUpFX must be called before SetFXEnabled. Each time the object is enabled, the glow's
 * animator is paused for a random time of up to two seconds, which offsets its start from that of
 * other buttons.
 */
using System.Collections;
using UnityEngine;

// ===== AbstractButtonGlowFX.cs =====
public class AbstractButtonGlowFX : MonoBehaviour
{
	[SerializeField] private bool SpawnOnAwake = true;
	[SerializeField] private Vector3 FXOffset = Vector3.zero;
	[SerializeField] private float ButtonBoundsOffsetX;
	[SerializeField] private float ButtonBoundsOffsetY;
	private GameObject _buttonFXGO;
	private SpriteRenderer[] _buttonFXSprites;
	private MeshRenderer _attachedButtonRenderer;
	private Animator _attachedAnimator;
	private const float _buttonFXSpawnDistance = 0.1f;

	private void Awake()
	{
		if (SpawnOnAwake) {
			SpawnAndSetUpFX();
		}
	}
	
	public void SpawnAndSetUpFX()
	{
		_buttonFXGO = Instantiate(Resources.Load("ParticleFX/AbstractButtonFX")) as GameObject;
		_buttonFXGO.transform.parent = transform;
		_buttonFXSprites = _buttonFXGO.GetComponentsInChildren<SpriteRenderer>(true);
		_attachedButtonRenderer = GetComponent<MeshRenderer>();
		_attachedAnimator = _buttonFXGO.GetComponent<Animator>();

		if(_attachedButtonRenderer != null)
		{
			// Centres the glow on the button, moves it 0.1 units along negative z, and then adds
			// FXOffset.
			_buttonFXGO.transform.position = _attachedButtonRenderer.bounds.center + Vector3.back * _buttonFXSpawnDistance + FXOffset;

			for(int i = 0; i < _buttonFXSprites.Length; i++)
			{
				// The scale is target size divided by current sprite size: a button 4 units wide
				// with ButtonBoundsOffsetX 0.2 and a sprite 2 units wide gives an x scale of 1.9.
				_buttonFXSprites[i].transform.localScale = new Vector3(
					(_attachedButtonRenderer.bounds.size.x - ButtonBoundsOffsetX) / _buttonFXSprites[i].bounds.size.x,	//Causes right "bleed", reduce this by desired # of pixels
					(_attachedButtonRenderer.bounds.size.y - ButtonBoundsOffsetY) / _buttonFXSprites[i].bounds.size.y,	//Causes top and bottom "bleed", reduce this by desired # of pixels
					1);
			}
		}
	}

	private void OnEnable()
	{
		// Null when SpawnAndSetUpFX has not run yet, and then no delay is applied.
		if(_attachedAnimator != null)
		{
			StartCoroutine(EnableAnimatorAfterRandomDelayCoroutine());
		}
	}

	private IEnumerator EnableAnimatorAfterRandomDelayCoroutine()
	{
		yield return null;

		_attachedAnimator.enabled = false;

		yield return new WaitForSeconds(Random.Range(0f, 2f));

		_attachedAnimator.enabled = true;
	}

	public void SetFXEnabled(bool enabled)
	{
		_buttonFXGO.SetActive(enabled);
	}
}
