/*
 * Lifts the shared top-bar user stats UI in front of a popup and puts it back afterwards.
 * BringUserStatUiToFront caches the bar's enabled state, z position and input-disabled flag, then
 * shows it at z -16.5 with input off. RestoreTopUi reapplies the cached values and has to come
 * after it.
 */
using Rennelor.Tools.Extensions;

namespace Galsatix.UI
{
    public class UserStatUIHelper
    {
        private bool                      _initialUserStatUiInput;
        private bool                      _initialUserStatUiEnabled;
        /// <summary>
        /// float.MinValue marks that nothing has been cached yet; RestoreTopUi throws while it is
        /// still set.
        /// </summary>
        private float                     _initialUserStatUiZ         = float.MinValue;

        public void BringUserStatUiToFront()
        {
            UserStatUI tUserStatUI = Rennelor.MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI();

            // Each call overwrites the cache, so calling it twice before restoring keeps only the
            // second call's state.
            _initialUserStatUiEnabled = tUserStatUI.isActiveAndEnabled;
            _initialUserStatUiZ       = tUserStatUI.transform.position.z;

            tUserStatUI.SetActive( true );

            tUserStatUI.transform.position = tUserStatUI.transform.position.WithZ( -16.5f );
            _initialUserStatUiInput = tUserStatUI.InputDisabled;
            tUserStatUI.DisableInput();
        }

        public void RestoreTopUi()
        {
            if ( _initialUserStatUiZ == float.MinValue )
            {
                throw new System.Exception("Top bar UI depth was not cached!");
            }

            UserStatUI tUserStatUI                 = Rennelor.MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI();

            tUserStatUI.transform.position = tUserStatUI.transform.position.WithZ( _initialUserStatUiZ );
            // Input is re-enabled only if it was enabled when the state was cached.
            if ( _initialUserStatUiInput )
            {
                tUserStatUI.DisableInput();
            }
            else
            {
                tUserStatUI.EnableInput();
            }
            tUserStatUI.SetActive( _initialUserStatUiEnabled );
        }
    }
}
