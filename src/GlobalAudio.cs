/*
 * Maps each SoundType value to an AudioClip field assigned in the inspector and plays it through
 * the shared AudioLib one-shot pool. The enum values and clip fields correspond one to one, and
 * GetAudioclip connects them by name through a switch.
 */
using UnityEngine;
using Rennelor;

public class GlobalAudio : MonoBehaviourSingleton<GlobalAudio> {

	public enum SoundType {
		Click,
		Confirm,
		Cancel,
		Denied,
		ErrorMessage,
		NotEnoughCurrency,
		SpendingCoins,
		SpendingGems,
		IAPPurchaseSuccess,
		GenericSelect,
		FadeTransition,
		LevelUpSound,
		BeastQuestComplete,
		PortKeyTransition,
		MiniGameComplete

	};

	public AudioClip Click;
	public AudioClip Confirm;
	public AudioClip Cancel;
	public AudioClip Denied;
	public AudioClip ErrorMessage;
	public AudioClip NotEnoughCurrency;
	public AudioClip SpendingCoins;
	public AudioClip SpendingGems;
	public AudioClip IAPPurchaseSuccess;
	public AudioClip GenericSelect;
	public AudioClip FadeTransition;
	public AudioClip LevelUpSound;
	public AudioClip BeastQuestComplete;
	public AudioClip PortKeyTransition;
	public AudioClip MiniGameComplete;

	/// <summary>
	/// A field left unassigned in the inspector makes this return null for its sound type.
	/// </summary>
	public AudioClip GetAudioclip(SoundType soundType)
	{
		AudioClip clip = null;
		switch (soundType)
		{
		case SoundType.Cancel:
			clip = Cancel;
			break;
		case SoundType.Click:
			clip = Click;
			break;
		case SoundType.Confirm:
			clip = Confirm;
			break;
		case SoundType.Denied:
			clip = Denied;
			break;
		case SoundType.ErrorMessage:
			clip = ErrorMessage;
			break;
		case SoundType.NotEnoughCurrency:
			clip = NotEnoughCurrency;
			break;
		case SoundType.SpendingCoins:
			clip = SpendingCoins;
			break;
		case SoundType.SpendingGems:
			clip = SpendingGems;
			break;
		case SoundType.IAPPurchaseSuccess:
			clip = IAPPurchaseSuccess;
			break;
		case SoundType.GenericSelect:
			clip = GenericSelect;
			break;
		case SoundType.FadeTransition:
			clip = FadeTransition;
			break;
		case SoundType.LevelUpSound:
			clip = LevelUpSound;
			break;
		case SoundType.BeastQuestComplete:
			clip = BeastQuestComplete;
			break;
		case SoundType.PortKeyTransition:
			clip = PortKeyTransition;
			break;
		case SoundType.MiniGameComplete:
			clip = MiniGameComplete;
			break;
		}
		return clip;
	}

	public void PlayGlobalSound(SoundType soundType)
	{
		AudioClip clip = GetAudioclip(soundType);		
		// Plays at volume 1 with no delay; even a null clip takes up the next slot in the AudioLib
		// pool.
		AudioLib.Instance.PlayOneShotSFX(clip);
	}

}
