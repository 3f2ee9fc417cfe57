using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    /// <summary>
    /// Where a currency trail starts or ends, and the counter label it updates (may be null).
    /// </summary>
    public struct CurrencyLocation
    {
        public Vector3 _pos;
        public TMPro.TextMeshPro _text;
    }
}
