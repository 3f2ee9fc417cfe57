/*
 * Plays sound effects from pools of AudioSource components that Awake adds to this GameObject: 25
 * one-shot sources, 4 looping sources and 1 ambient source. One-shot and looping requests hand out
 * sources in round-robin order, so the newest request reuses the oldest slot and cuts off whatever
 * that slot was playing. Ambient sound and FadeOutAudioSource change volume through
 * Fade_Coroutine, which steps per frame on unscaled time. Every play method indexes arrays that
 * only Awake fills.
 */
using System.Collections;
using UnityEngine;
using Rennelor;

/// <summary>
/// Handles the playback of SFX audio
/// </summary>
public class AudioLib : MonoBehaviourSingleton<AudioLib>
{
	/// <summary>
	/// At most 25 one-shot sounds can overlap; the 26th call reuses slot 0 and restarts it with the
	/// new clip.
	/// </summary>
	private const int _numSFXAudioSources			= 25;
	private const int _numLoopingSFXAudioSources	= 4;

	private AudioSource[] _SFXAudioSources;
	/// <summary>
	/// Next slot to hand out; it wraps to 0 after the last index.
	/// </summary>
	private int _SFXSourcesIdx;

	private AudioSource[] _loopingSFXAudioSources;
	private int _loopingSFXSourcesIdx;

	private AudioSource _ambientSFXAudioSource;


	private float _fadeTime = 1;


#region Constructor

	protected override void Awake()
	{
		base.Awake();

		// Sources are created here rather than taken from the scene, so the pool sizes come only
		// from the two constants above.
		this._SFXAudioSources = new AudioSource[ _numSFXAudioSources ];
		for ( int i = 0; i < _numSFXAudioSources; i++ )
		{
			this._SFXAudioSources[i] = this.gameObject.AddComponent< AudioSource >();
			this._SFXAudioSources[i].playOnAwake = false;
		}


		this._loopingSFXAudioSources = new AudioSource[ _numLoopingSFXAudioSources ];
		for ( int i = 0; i < _numLoopingSFXAudioSources; i++ )
		{
			this._loopingSFXAudioSources[i] = this.gameObject.AddComponent< AudioSource >();
			this._loopingSFXAudioSources[i].playOnAwake = false;
			this._loopingSFXAudioSources[i].loop = true;
		}


		this._ambientSFXAudioSource = this.gameObject.AddComponent< AudioSource >();

		this._ambientSFXAudioSource.playOnAwake = false;
		this._ambientSFXAudioSource.loop        = true;
	}

#endregion


#region Audio Methods

	/// <summary>
	/// Mute persists when a source is reused, because the play methods set clip and volume but
	/// never mute, so the setting also covers sounds started later.
	/// </summary>
	public void SetSFXEnabled( bool enabled )
	{
		foreach( var s in this._SFXAudioSources )
		{
			s.mute = !enabled;
		}

		foreach( var s in this._loopingSFXAudioSources )
		{
			s.mute = !enabled;
		}

		this._ambientSFXAudioSource.mute = !enabled;
	}

	public AudioSource PlayOneShotSFX( AudioClip clip, float volume = 1.0f, float delay = 0.0f )
	{
		// The slot is claimed and the index advanced before any delay, so a delayed sound holds
		// its source and can be overwritten by later calls while it waits.
		AudioSource source = this._SFXAudioSources[ this._SFXSourcesIdx ];
		this._SFXSourcesIdx++;
		if ( this._SFXSourcesIdx >= this._SFXAudioSources.Length )
		{
			this._SFXSourcesIdx = 0;
		}

		if ( delay > 0.0f )
		{
			StartCoroutine( this.PlaySFXAfterDelay( source, clip, volume, delay ) );
		}
		else
		{
			source.clip   = clip;
			source.volume = volume;
			source.Play();
		}

		return source;
	}


	private IEnumerator PlaySFXAfterDelay( AudioSource source, AudioClip clip, float volume, float delay )
	{
		// WaitForSeconds uses scaled time, unlike the fades below, so the delay stretches or
		// stalls with Time.timeScale.
		yield return new WaitForSeconds( delay );
		source.clip   = clip;
		source.volume = volume;
		source.Play();
	}


	public AudioSource PlayLoopingSFX( AudioClip clip, float volume = 1.0f )
	{
		AudioSource source = this._loopingSFXAudioSources[ this._loopingSFXSourcesIdx ];

		source.clip   = clip;
		source.volume = volume;
		source.Play();
		source.loop   = true;

		this._loopingSFXSourcesIdx++;
		if ( this._loopingSFXSourcesIdx >= this._loopingSFXAudioSources.Length )
		{
			this._loopingSFXSourcesIdx = 0;
		}

		return source;
	}


	public AudioSource PlayAmbientSFX( AudioClip clip, float volume = 0.15f )
	{
		this._ambientSFXAudioSource.clip   = clip;
		this._ambientSFXAudioSource.volume = volume;
		this._ambientSFXAudioSource.Play();
		StartCoroutine( Fade_Coroutine( _ambientSFXAudioSource, volume ) );

		return this._ambientSFXAudioSource;
	}

	public void StopAmbientSFX()
	{
		// Only fades the volume to zero over _fadeTime; the source keeps playing silently until a
		// later PlayAmbientSFX or Stop.
		StartCoroutine( Fade_Coroutine( _ambientSFXAudioSource, 0 ) );
	}

	public void Flush() {
		for ( int i = 0; i < _numLoopingSFXAudioSources; i++) {
			_loopingSFXAudioSources[i].Stop ();
			_loopingSFXAudioSources [i].clip = null;
		}
		StopAmbientSFX ();
	}

   	public void FadeOutAudioSource(AudioSource source)
   	{
   		if(source != null)
   		{
			// Clearing loop lets the clip end by itself during the fade; after the fade, the
			// callback stops it if it is still playing.
			if (source.loop) {
				source.loop = false;
			}

   			StartCoroutine(Fade_Coroutine(source,
   				0,
				(AudioSource audioSource)=> {
					if(audioSource != null && audioSource.isPlaying){
						audioSource.Stop();
					}
					
				})
			);
   		}
   	}

   	/// <summary>
   	/// Fades on the same source are not cancelled, so overlapping calls each write the volume on
   	/// every frame.
   	/// </summary>
   	private IEnumerator Fade_Coroutine(AudioSource source, float targetVolume, System.Action<AudioSource> onComplete = null ) 
	{
		float startVolume = source.volume;
		float timeNow = 0.0f;
    
		while( timeNow < this._fadeTime )
		{
			// Example: start 0.8, target 0, _fadeTime 1; after 0.5 s of unscaled time the volume
			// is 0.4, and the fade still runs when timeScale is 0.
			source.volume = Mathf.Lerp( startVolume, targetVolume, timeNow / this._fadeTime );
			timeNow += Time.unscaledDeltaTime;
			yield return null;
		}
    
		// The loop exits while t is still below 1, so this line sets the exact target.
		source.volume = targetVolume;
		if (onComplete != null && source != null) 
		{
			onComplete(source);
		}
    }

#endregion
}
