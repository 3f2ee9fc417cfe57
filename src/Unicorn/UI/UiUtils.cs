/*
 * Clones a prefab into a rows-by-columns grid under the prefab's parent. The grid is filled in
 * row-major order: index i goes to column i % columns and row i / columns, starting at the
 * prefab's position.
 */
using UnityEngine;

namespace Unicorn.UI
{
  internal class UiUtils
  {
    public static void InstantiateGrid<T>(ref T[] values, T prefab, int rows, int columns, Vector3 xOffset, Vector3 yOffset) where T:MonoBehaviour
    {
      var count = columns * rows;
      values = new T[count];
      for (var i = 0; i < count; i++)
      {
        var colIndex = i % columns;
        var rowIndex = i / columns;

        var origin = prefab.transform.position;

        var targetPosition = origin + xOffset * (float)colIndex + yOffset * (float)rowIndex;

        var instanceGameObject = Object.Instantiate(prefab.gameObject) as GameObject;
        // Names use a 1-based index, so the third clone of "Cell" becomes "Cell3(Clone)".
        instanceGameObject.name = prefab.name + (i + 1) + "(Clone)";

        instanceGameObject.transform.position = targetPosition;
        instanceGameObject.transform.parent = prefab.transform.parent;
        values[i] = instanceGameObject.GetComponent<T>();
      }
    }
  }
}
