/*
 * Binds the screen mask render texture and the main camera's viewport size to this object's
 * material, so its shader can sample the mask.
 */
using UnityEngine;

namespace Rennelor.Tools.Graphics
{
    internal class ScreenMaskRenderer : MonoBehaviour
    {
        private Renderer m_renderer;

        private void Awake()
        {
            m_renderer = GetComponent<Renderer>();
        }

        private void Start()
        {
            // When no mask object exists yet, binding is skipped here, and the public SetTexture
            // can be called later.
            if (ScreenMaskRenderTexture.Instance != null)
            {
                SetTexture();
            }
        }
        
        public void SetTexture()
        {
            int propertyID = Shader.PropertyToID("_MaskTex");
            RenderTexture texture = ScreenMaskRenderTexture.Instance.RenderTexture;
            m_renderer.material.SetTexture(propertyID, texture);

            int widthPropertyID = Shader.PropertyToID("_ViewportWidth");
            // Camera.main.rect is in viewport units, so the width and height are fractions, such
            // as 0.5 for a half-screen camera.
            m_renderer.material.SetFloat(widthPropertyID, Camera.main.rect.width);
            int heightPropertyID = Shader.PropertyToID("_ViewportHeight");
            m_renderer.material.SetFloat(heightPropertyID, Camera.main.rect.height);
        }
    }
}
