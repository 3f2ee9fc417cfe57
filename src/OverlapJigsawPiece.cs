/*
 * Shows one overlap piece. Awake caches the renderer and animator, so calls must come after it.
 * SetTargetTexture sets the main texture. SetAlphaMasks sets both mask textures and fires the
 * "PlayEffect" trigger, all on this renderer's own material instance.
 */
using UnityEngine;

public class OverlapJigsawPiece : MonoBehaviour
{
	private Animator _effectAnimator;
	private MeshRenderer _meshRenderer;

	private void Awake()
	{
		_meshRenderer = GetComponent<MeshRenderer>();
		_effectAnimator = GetComponent<Animator>();
	}

	public void SetTargetTexture(Texture2D texture)
	{
		_meshRenderer.material.SetTexture("_MainTex", texture);
	}

	public void SetAlphaMasks(Texture2D alphaMask1, Texture2D alphaMask2)
	{
		_meshRenderer.material.SetTexture("_AlphaTex", alphaMask1);
		_meshRenderer.material.SetTexture("_ConnectingAlphaTex", alphaMask2);
		_effectAnimator.SetTrigger("PlayEffect");
	}
}
