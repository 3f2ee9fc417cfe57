/*
 * Runs an enumerator as a Unity coroutine while catching its exceptions and a typed result, so a
 * caller can yield on coroutine and then read Value. InternalRoutine passes each yielded object on
 * to Unity until the wrapped enumerator ends, throws, or yields an object whose runtime type is
 * exactly T. Reading Value then rethrows the stored exception or returns the result.
 */
using System.Collections;
using System;
using UnityEngine;
 
namespace Assets.Parature {
 
    public class CoroutineEx<T> {
        T returnVal;
        System.Exception e;
        public Coroutine coroutine;

        public CoroutineEx() {
        }

        /// <summary>
        /// Returns default(T) if read before the coroutine finishes or if nothing of type T was
        /// yielded.
        /// </summary>
        public T Value {
            get {
                if (e != null) {
                    throw e;
                } else {
                    return returnVal;
                }
            }
        }

        /// <summary>
        /// MoveNext sits alone in the try because C# forbids yield return inside a try that has a
        /// catch. With T as object, only a plain object instance stops the loop, so waits and
        /// nested coroutines pass through to Unity.
        /// </summary>
        public IEnumerator InternalRoutine(IEnumerator coroutine) {
            while (true) {

                try {
                    if (!coroutine.MoveNext()) {
                        break;
                    }
                } catch (System.Exception e) {
                    this.e = e;
                    yield break;
                }

                object yielded = coroutine.Current;
                if (yielded != null && yielded.GetType() == typeof(T)) {
                    returnVal = (T) yielded;
                    yield break;
                } else {
                    yield return coroutine.Current;
                }
            }
        }

        /// <summary>
        /// U sets the result type, and the T of the class it is called on plays no part. Unity runs
        /// the wrapper up to its first yield before this returns.
        /// </summary>
        public static CoroutineEx<U> StartCoroutine<U>(IEnumerator coroutine, MonoBehaviour caller) {
            CoroutineEx<U> instance = new CoroutineEx<U>();

            instance.coroutine = caller.StartCoroutine(instance.InternalRoutine(coroutine));

            return instance;
        }
    }
}
