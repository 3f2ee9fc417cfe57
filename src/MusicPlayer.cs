using UnityEngine;
using System.Collections;
using Rennelor;

public class MusicPlayer : MonoBehaviourSingleton<MusicPlayer> {

	#region static enums

	public enum MusicType
	{
		Undefined,
		BrowsingMenus,
		DialogueMusicNeutral,
		DialogueMusicDramatic,
		DialogueMusicPlayfulUpbeat,
		DialogueMusicPlayfulSomber,
		HOGMinigameDramatic,
		HOGMinigameNeutral,
		HOGMinigamePlayful,
		SpellCasting,
		SceneComplete,
		Intro

	}

	#endregion // static enums

		#region private consts
				
		private const float kDefaultFadeTime = 2f;

		#endregion // private consts


		#region private members

		private MusicType _prevMusicType;
		private MusicType _musicToPlayOnComplete;

		private AudioSource[] _musicPlayer;
		private float[] _channelTargetVolume;
		private int _activeAudioIdx = -1;
		private AudioClip _clipToPlay;

		#endregion // private members



	#region Constructor
	protected override void Awake()
	{
		base.Awake();

		// Cross-fading needs two AudioSources on this object; channels are picked only as 0 and 1.
		this._musicPlayer = GetComponents<AudioSource>();
		// Remembers each channel's last target so FadeInMusic can restore it after a fade-out.
		this._channelTargetVolume = new float[_musicPlayer.Length];
		DontDestroyOnLoad(this.gameObject);
	}

	public void LoadMusicToPlay(MusicType newMusic)
	{
		string clipToPlay = GetClipName(newMusic);

		this._clipToPlay = Resources.Load(clipToPlay) as AudioClip;
	}
	#endregion

	#region Audio Methods



	///Sets the background music to play. When it has finished, musicToPlayOnComplete is played, unless it is Undefined.
	public void PlayMusic(MusicType newMusic, float volume = 0.5f, MusicType musicToPlayOnComplete = MusicType.Undefined) {
		// Make sure we're not already playing this music
		// - initially prev music type is undefined hence triggering the play condition for the first menu music
		if (this._prevMusicType != newMusic)
		{

			//build the file name
			string clipToPlay = GetClipName(newMusic);

			//get the reference
			if (_clipToPlay == null || (_clipToPlay != null && !_clipToPlay.name.Equals(clipToPlay)))
			{
				this._clipToPlay = Resources.Load(clipToPlay) as AudioClip;
			}

			// Any blend in progress is dropped so two fades never fight over one channel's volume.
			StopAllCoroutines();

			// No sound is playing so we can start at full volume
			if (_activeAudioIdx < 0)
			{
				_activeAudioIdx = 0;		// Start playing from this player
				AudioSource player = this._musicPlayer[_activeAudioIdx];
				player.clip = this._clipToPlay;
				player.Play();
				player.volume = volume;
				player.priority = 0;
				player.loop = ShouldMusicLoop(newMusic);
				// Fades in from silence over two seconds, overriding the volume set just before.
				StartCoroutine(BlendMusic(_activeAudioIdx,  0, volume, kDefaultFadeTime));
				this._channelTargetVolume[_activeAudioIdx] = volume;
			}
			// We need to change sound from one channel to the other, so we need to fade out one and continue with the other
			else
			{
				// Find the channels (the one that is playing and the one that is silenced - used for a smooth sound transition)
				int currentChannel = (_activeAudioIdx == 0) ? 1 : 0; 
				int oldChannel = _activeAudioIdx;

				AudioSource currentPlayer = this._musicPlayer[currentChannel];
				currentPlayer.clip = this._clipToPlay;
				currentPlayer.loop = ShouldMusicLoop(newMusic);
				currentPlayer.Play();

				AudioSource oldPlayer = this._musicPlayer[oldChannel];

				StartCoroutine(BlendMusic(currentChannel, currentPlayer.volume, volume, kDefaultFadeTime));
				StartCoroutine(BlendMusic(oldChannel, oldPlayer.volume, 0, kDefaultFadeTime));
				this._channelTargetVolume[currentChannel] = volume;
				this._channelTargetVolume[oldChannel] = 0;

				_activeAudioIdx = currentChannel;
			}            
		}
		// Set even when the music did not change, so a repeat call can still change or clear the
		// follow-up track.
		this._musicToPlayOnComplete = musicToPlayOnComplete;
		this._prevMusicType = newMusic;
	}

	private string GetClipName(MusicType newMusic)
	{
		string clipToPlay;
		switch ( newMusic )
		{
			case MusicType.BrowsingMenus:
			{
				// BrowsingMenus picks one of two tracks at random each time it is loaded.
				if ( UnityEngine.Random.value < 0.5f )
				{
					clipToPlay = "HP_Browsing_Menus_ALT";
				}
				else
				{
					clipToPlay = "HP_Browsing_Menus_V2";
				}
				break;
			}
			case MusicType.DialogueMusicNeutral:
			{
				clipToPlay = "HP_Dialog_Neutral_B";
				break;
			}
			case MusicType.DialogueMusicDramatic:
			{
				clipToPlay = "HP_Dialog_Dramatic_CS";
				break;
			}
			case MusicType.DialogueMusicPlayfulUpbeat:
			{
				clipToPlay = "HP_Dialog_Playful_P";
				break;
			}
			case MusicType.DialogueMusicPlayfulSomber:
			{
				// PlayfulSomber reuses the neutral dialogue track.
				clipToPlay = "HP_Dialog_Neutral_B";
				break;
			}
			case MusicType.HOGMinigameDramatic:
			{
				clipToPlay = "HP_HOG_Dramatic";
				break;
			}
			case MusicType.HOGMinigameNeutral:
			{
				clipToPlay = "HP_HOG_Neutral";
				break;
			}
			case MusicType.HOGMinigamePlayful:
			{
				clipToPlay = "HP_HOG_Playful";
				break;
			}
			case MusicType.SpellCasting:
			{
				clipToPlay = "HP_Mini_Spell_Casting";
				break;
			}
			case MusicType.SceneComplete:
			{
				clipToPlay = "stg_project_unicorn_scene_complete";
				break;
			}
            case MusicType.Intro:
            {
				clipToPlay = "HP_intro_music";
				break;
			}
			// Undefined and unknown values fall back to the menu track.
			default:
			{
				clipToPlay = "HP_Browsing_Menus_V2";
				break;
			}
		}
		return clipToPlay;
	}

	private bool ShouldMusicLoop(MusicType newMusic)
	{
		bool shouldLoop = true;
		switch (newMusic)
		{
			case MusicType.BrowsingMenus:
			case MusicType.DialogueMusicNeutral:
			case MusicType.DialogueMusicDramatic:
			case MusicType.DialogueMusicPlayfulUpbeat:
			case MusicType.DialogueMusicPlayfulSomber:
			case MusicType.HOGMinigameDramatic:
			case MusicType.HOGMinigameNeutral:
			case MusicType.HOGMinigamePlayful:
			case MusicType.SpellCasting: 
			{
				shouldLoop = true;
				break;
			}
			// These play once; only they can end and so set off the follow-up music in LateUpdate.
			case MusicType.SceneComplete:
			case MusicType.Intro:
			{
				shouldLoop = false;
				break;
			}
			default:
			{
				shouldLoop = true;
				break;
			}
		}
		return shouldLoop;
	}

	public void SetBGMEnabled(bool enabled) 
	{
		foreach (var player in this._musicPlayer)
		{
				player.mute = !enabled;
		}
	}

	public void StopMusic(float fadeTime = kDefaultFadeTime) {
		// Fade out sound

		// Stop fading and start fading out immediately
		this._prevMusicType = MusicType.Undefined;

		StopAllCoroutines();
		for (int i=0; i < _musicPlayer.Length; ++i)
		{
			StartCoroutine(BlendMusic(i, this._musicPlayer[i].volume, 0, fadeTime));
			_channelTargetVolume[i] = 0;
		}
	}

	public void FadeOutMusic() {
		StopAllCoroutines();
		for (int i=0; i < _musicPlayer.Length; ++i) {
			StartCoroutine(BlendMusic(i, this._musicPlayer[i].volume, 0, kDefaultFadeTime));
		}
		this._prevMusicType = MusicType.Undefined;
	}

	public void FadeInMusic() {
		StopAllCoroutines();
		for (int i=0; i < _musicPlayer.Length; ++i)
		{
				// Both channels fade in from zero to their stored targets, so the silent channel
				// stays at zero.
				StartCoroutine(BlendMusic(i, 0, _channelTargetVolume[i], kDefaultFadeTime));
				if (_channelTargetVolume[i] > 0 && !this._musicPlayer[i].isPlaying)
				{
					this._musicPlayer[i].Play();
				}
		}
	}

	// Gradually blends the background music to the desired value over a period of time
	private IEnumerator BlendMusic (int channel, float startVolume, float endVolume, float time) {
		AudioSource source = this._musicPlayer[channel];
		float timeNow = 0;


		while ( timeNow < time )
		{
			source.volume = Mathf.Lerp(startVolume, endVolume, timeNow/time);
			timeNow += Time.unscaledDeltaTime;
			yield return null;
		}

		// Finally set the audio source volume to the target
		source.volume = endVolume;

		// A fade to zero stops the source so it stops using a voice.
		if (endVolume <= 0)
		{
			source.Stop();
		}
	}

	public int PauseActiveMusic()
	{
		int result = -1;
		for (int i = 0; i < _musicPlayer.Length; ++i)
		{
			AudioSource player = this._musicPlayer[i];
			// Pauses only the first audible channel and returns its index for UnPauseMusic; -1
			// means nothing was paused.
			if (player != null && player.isPlaying && player.volume > 0)
			{
				player.Pause();
				result = i;
				break;
			}
		}
		return result;
	}

	public void UnPauseMusic(int index)
	{
		if (index >= 0 && index < _musicPlayer.Length)
		{
			AudioSource player = this._musicPlayer[index];
			if (player != null)
			{
				player.UnPause();
			}
		}
	}

	#endregion

	#region MonoBehaviour Methods

	// At the end of the frame, update the position of the bgmusic to be close to the listener
	// By doing it this way - also ensures that the background listener moves with the main camera (meaning the other audio sources could do so safely)
	void LateUpdate () {
		if(Camera.main != null)
		{
			this.transform.position = Camera.main.transform.position;
		}

		// automatically trigger secondary music (e.g. for upselling during HOGs)
		if (_musicToPlayOnComplete != MusicType.Undefined && _activeAudioIdx > -1 && !_musicPlayer[_activeAudioIdx].isPlaying) {
			MusicType newMusicType = _musicToPlayOnComplete;
			PlayMusic(newMusicType);
		}

	}
	#endregion
}
