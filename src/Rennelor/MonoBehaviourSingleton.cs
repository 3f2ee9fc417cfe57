using UnityEngine;

namespace Rennelor
{
    /// <summary>
    /// Generic monobehaviour singleton 
    /// </summary>
    /// <typeparam name="T">Must be a MonoBehaviour</typeparam>
    public abstract class MonoBehaviourSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        /// <summary>
        /// Protected constructor 
        /// </summary>
        protected MonoBehaviourSingleton()
        {        
        }
    
        /// <summary>
        /// Static constructor 
        /// </summary>
        static MonoBehaviourSingleton()
        {        
        }
        
        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    // Falls back to a scene search when accessed before Awake; returns null if
                    // none exists.
                    instance = (T)FindObjectOfType(typeof(T));
                }

                return instance;
            }
        }

        public static bool InstanceExists
        {
            get { return (Instance != null); }
        }

        /// <summary>
        /// A duplicate removes only this component, not its GameObject.
        /// </summary>
        protected virtual void Awake()
        {
            if (instance == null)
                instance = GetComponent<T>();
            else if (Instance != this)
            {
                Debug.LogWarning(string.Format("An instance of {0} already exists. Destroying attached script.", typeof(T)), gameObject);
                Destroy(this);
            }
        }

        protected virtual void OnDestroy()
        {
            // Clears the instance only when this is the registered one, so the next access
            // searches the scene again.
            if (instance == this)
                instance = null;
        }
	
        protected static T instance;
    };
}
