/*
 * Drives a full-screen darkening mask whose shader cuts a circular hole, together with a
 * CollisionMask that handles input blocking. Awake reads the native screen size stored on the
 * material. Init then overwrites that size, scales the quad to cover the screen in world units,
 * and leaves the mask transparent and inactive. FadeIn activates the mask and tweens alpha from 0
 * to _baseAlpha. FadeOut removes the input mask first, tweens back to 0 and then deactivates the
 * object. Hole position and radius reach the shader in native pixels, with the world origin mapped
 * to the screen centre.
 */
using UnityEngine;

public class SpotlightMask : MonoBehaviour
{
    private const float kDefaultBaseAlpha = 0.4f;

    [SerializeField] private CollisionMask CollisionMask;

    private Renderer _renderer;
    private float _nativeWidth;
    private float _nativeHeight;
    /// <summary>
    /// Target alpha of FadeIn and starting alpha of FadeOut; it keeps its value across fades until
    /// set or reset.
    /// </summary>
    private float _baseAlpha;
    
    
    void Awake()
    {
        _renderer = GetComponent<Renderer>();
        // Reading the size here lets the world-to-pixel conversion work even before Init runs.
        _nativeWidth = _renderer.material.GetFloat("_NativeWidth");
        _nativeHeight = _renderer.material.GetFloat("_NativeHeight");
        _baseAlpha = kDefaultBaseAlpha;
    }


    /// 0 - 1 the amount of black that comes up first.
    public void SetMaskBaseAlpha(float baseAlpha)
    {
        _baseAlpha = baseAlpha;
    }

    public void ResetBaseAlphaToDefault()
    {
        _baseAlpha = kDefaultBaseAlpha;
    }

    /// <summary>
    /// Must run after Awake, because it uses _renderer. Example: 1920 x 1080 at the default 0.01
    /// scale gives a collision area and local scale of 19.2 x 10.8 world units.
    /// </summary>
    public void Init(float nativeWidth, float nativeHeight, float pixelsToWorldScale = 0.01f)
    {
        _nativeWidth = nativeWidth;
        _nativeHeight = nativeHeight;
        _renderer.material.SetFloat("_NativeWidth", _nativeWidth);
        _renderer.material.SetFloat("_NativeHeight", _nativeHeight);
        CollisionMask.Init(_nativeWidth * pixelsToWorldScale, _nativeHeight * pixelsToWorldScale);
        transform.localScale = new Vector3(_nativeWidth * pixelsToWorldScale, _nativeHeight * pixelsToWorldScale, 1.0f);
	    SetAlpha(0f);
		gameObject.SetActive(false);
    }

    public void Init(tk2dCamera camera)
    {
        Init(camera.nativeResolutionWidth, camera.nativeResolutionHeight);
    }

    public void FadeIn()
    {
			gameObject.SetActive(true);
		    Rennelor.MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.FadeTransition);
		    // The tween lasts kDefaultBaseAlpha seconds whatever the target alpha is.
		    LeanTween.value(gameObject, 0f, _baseAlpha, kDefaultBaseAlpha).setOnUpdate((float value) => 
		    { 
			    SetAlpha(value);
		    }); 
    }

    public void FadeOut()
    {
	    CollisionMask.RemoveMask();
			LeanTween.value(gameObject, _baseAlpha, 0f, kDefaultBaseAlpha).setOnUpdate((float value) => 
			{ 
			    SetAlpha(value);
			}).setOnComplete(() => 
			{
				gameObject.SetActive(false);
			}); 
    }

    public void SetPositionAndRadiusWorldCoordinates(float worldX, float worldY, float radius, float worldUnitsToPixels)
    {
        // The shader radius stays in pixels while the collision radius is converted to world
        // units: radius 150 at 100 pixels per unit gives 1.5.
        CollisionMask.SetActiveArea(new Vector3(worldX, worldY, 0f), radius/worldUnitsToPixels);
        SetPositionWorldCoordinates(worldX, worldY, worldUnitsToPixels);
        SetRadius(radius);
    }

    public void SetPositionScreenCoordinates(float screenX, float screenY)
    {
			_renderer.material.SetFloat("_XPosition", screenX);
			_renderer.material.SetFloat("_YPosition", screenY);
    }

    public void SetPositionWorldCoordinates(float worldX, float worldY, float worldUnitsToPixels)
    {
        // World origin maps to the screen centre: world (1, -2) at 100 pixels per unit on 1920 x
        // 1080 gives pixel (1060, 340).
        float xScreenCoordinate = (worldX * worldUnitsToPixels) + _nativeWidth*0.5f;
        float yScreenCoordinate = (worldY * worldUnitsToPixels) + _nativeHeight*0.5f;
        SetPositionScreenCoordinates(xScreenCoordinate, yScreenCoordinate);
    }

    public void SetRadius(float radius)
    {
        _renderer.material.SetFloat("_Radius", radius);
    }

    public void SetBlurRadius(float blurRadius)
    {
        _renderer.material.SetFloat("_BlurRadius", blurRadius);
    }

    public void SetColor(Color color)
    {
        _renderer.material.SetColor("_MainColor", color);
    }

	private void SetAlpha(float alpha)
	{
		// Only the alpha channel is replaced, so a colour set through SetColor survives fades.
		var color = _renderer.material.GetColor("_MainColor");
		_renderer.material.SetColor("_MainColor", new Color(color.r, color.g, color.b, alpha));
	}

    public void BlockInput()
    {
        CollisionMask.BlockScreen();
    }

    public void UnBlockInput()
    {
        CollisionMask.RemoveMask();
    }

    public void ReEnableCollisionMask()
    {
        CollisionMask.gameObject.SetActive(true);
    }

    public void SetAsFlatMask()
    {
        // Moving the hole to (-width, -height), outside the screen, with radius 0 darkens the
        // whole screen while BlockScreen is applied to the collision mask.
        CollisionMask.BlockScreen();
        SetPositionScreenCoordinates(-_nativeWidth, -_nativeHeight);
        SetRadius(0f);
    }
}
