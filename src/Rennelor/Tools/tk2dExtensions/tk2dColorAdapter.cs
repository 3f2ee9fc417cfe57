/*
 * Rebuilds the sibling tk2d sprite whenever its color differs from the last color seen, checking
 * every frame and in edit mode too. Because the stored color starts at white, an initially white
 * sprite is not rebuilt.
 */
using UnityEngine;

namespace Rennelor.Tools.tk2dExtensions
{
    [ExecuteInEditMode]
    public class tk2dColorAdapter : MonoBehaviour
    {
        private tk2dBaseSprite _sprite;

        private Color _color = Color.white;

        void Awake()
        {
            _sprite = this.GetComponent<tk2dBaseSprite>();
        }

        void LateUpdate()
        {
            if (_sprite != null && _sprite.color != _color)
            {
                _color = _sprite.color;
                _sprite.Build();
            }
        }
    }
}
