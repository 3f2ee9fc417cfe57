/*
 * Renders a camera into a lazily created ARGB32 render texture sized to that camera's pixel
 * dimensions, and exposes it through a static instance so other components, such as
 * ScreenMaskRenderer, can sample it as a mask.
 */
using UnityEngine;

namespace Rennelor.Tools.Graphics
{
    public class ScreenMaskRenderTexture : MonoBehaviour
    {
        private RenderTexture m_renderTexture;
        private Camera        m_camera;

        private static ScreenMaskRenderTexture ms_instance;

        public static ScreenMaskRenderTexture Instance => ms_instance;
        public Camera Camera => m_camera;
        public RenderTexture RenderTexture
        {
            get
            {
                if (m_renderTexture == null)
                {
                    CreateTexture();
                }

                return m_renderTexture;
            }
        }

        /// <summary>
        /// The last instance to wake replaces the static reference, and the Camera must sit on the
        /// same GameObject.
        /// </summary>
        private void Awake()
        {
            ms_instance = this;
            m_camera = GetComponent<Camera>();
        }

        private void OnDestroy()
        {
            if (m_renderTexture != null)
            {
                m_renderTexture.Release();
            }
        }

        public void CreateTexture()
        {
            if (m_renderTexture != null)
            {
                // Detaches the camera before releasing the old texture, so the camera never
                // targets a released texture.
                m_camera.targetTexture = null;
                m_renderTexture.Release();
            }
        
            m_renderTexture = new RenderTexture(m_camera.pixelWidth, m_camera.pixelHeight, 0, RenderTextureFormat.ARGB32);
            m_renderTexture.Create();
            m_camera.targetTexture = m_renderTexture;
        }
    }
}
