using UnityEngine;

public class FacebookFriendMarker : MonoBehaviour
{
    [SerializeField] private Renderer RendererFrame;
    [SerializeField] private Renderer RendererIconSocial;
    [SerializeField] public tk2dUIItem Button;

    private WWW _wwwTexture;

    public void Init(string path)
    {
        // A null path shows just the frame, with no social icon and no download.
        if (path == null)
        {
            RendererFrame.enabled = true;
            RendererIconSocial.enabled = false;
            return;
        }

        _wwwTexture = new WWW(path);

        // Both renderers stay hidden until the download finishes, so the frame and picture appear
        // together.
        RendererFrame.enabled = false;
        RendererIconSocial.enabled = false;
    }

    private void Update()
    {
        if (_wwwTexture != null && _wwwTexture.isDone)
        {
            RendererFrame.enabled = true;

            Texture2D texture = _wwwTexture.texture;
            // The texture may return 8x8 (as opposed to just failing) due to some Unity API weirdness. Just coding around it here.
            if (texture != null && texture.width > 8)
            {
                RendererIconSocial.enabled = true;
                RendererIconSocial.material.mainTexture = texture;
            }

            // Clearing the request stops further checks once it has been handled.
            _wwwTexture = null;
        }
    }
}
