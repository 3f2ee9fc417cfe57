/*
 * Pools instances of one prefab under a group object named after the prefab plus " Pool". The
 * constructor instantiates initialSize inactive instances; Get moves the first inactive instance
 * to the active list, instantiating one more when none is free, and Return deactivates it and puts
 * it back under the group. The instance count and the peak number of active instances feed
 * PrintStats. PagedList consumes a copied list from the front in fixed-size pages.
 */
using System;
using System.Collections.Generic;
using Rennelor.Library;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rennelor.Tools.Utils
{
    [LibraryInfo("ObjectPool", 1.0f, "Unicorn", "XY")]
    public class ObjectPool
    {
        public static readonly Version Version = new Version(1, 0);

        public ObjectPool(int initialSize, GameObject prefab, GameObject parent = null)
        {
            m_initialSize = initialSize;
            m_prefab = prefab;
            m_activeList = new List<GameObject>(initialSize);
            m_inactiveList = new List<GameObject>(initialSize);

            m_group = new GameObject();
            m_group.name = prefab.name + " Pool";

            if (parent != null)
            {
                m_group.transform.parent = parent.transform;
            }

            for (int i = 0; i < initialSize; i++)
            {
                AddInstance();
            }
        }

        public GameObject Get()
        {
            int count = m_inactiveList.Count;

            if (count == 0)
            {
                AddInstance();
                Debug.Log(string.Format("{0} pool had to instantiate. Currently {1} instances exist. Consider increasing initial count (currently set to {2}).", m_prefab.name, m_instanceCount, m_initialSize));
            }

            // Get neither activates the instance nor changes its parent; the caller does that.
            GameObject gameObject = m_inactiveList[0];
            m_inactiveList.RemoveAt(0);
            m_activeList.Add(gameObject);
            m_maxActiveItems = Math.Max(m_activeList.Count, m_maxActiveItems);
            return gameObject;
        }

        public T Get<T>()
        {
            GameObject gameObject = Get();
            return gameObject.GetComponent<T>();
        }

        public void Return(GameObject gameObject)
        {
            // Only instances currently handed out are accepted; returning one twice or returning a
            // foreign object logs an error and changes nothing.
            if (m_activeList.Contains(gameObject))
            {
                gameObject.SetActive(false);
                gameObject.transform.parent = m_group.transform;
                m_activeList.Remove(gameObject);
                m_inactiveList.Add(gameObject);
            }
            else if (m_inactiveList.Contains(gameObject))
            {
                Debug.LogError("GameObject is already in pool!");
            }
            else
            {
                Debug.LogError("GameObject was not created by pool!");
            }
        }

        private GameObject AddInstance()
        {
            GameObject gameObject = (GameObject)Object.Instantiate(m_prefab);
            if (gameObject != null)
            {
                gameObject.SetActive(false);
                gameObject.transform.parent = m_group.transform;
                // Instances get a running suffix, e.g. "Bullet(Clone) 0", "Bullet(Clone) 1".
                gameObject.name += " " + m_instanceCount;
                m_inactiveList.Add(gameObject);
                m_instanceCount++;
            }
            else
            {
                Debug.LogError("Unable to instantiate prefab!");
            }

            return gameObject;
        }

        public void PrintStats()
        {
            // With initial size 10, 12 instances and a peak of 9 active, this reports +2 added and
            // 3 unused.
            int instancesAdded = m_instanceCount - m_initialSize;
            int instancesUnused = m_instanceCount - m_maxActiveItems;
            Debug.Log(m_prefab.name + " - Initial size: " + m_initialSize + ", Final size: " + m_instanceCount + " (+" + instancesAdded + "), Max instances used: " + m_maxActiveItems + " (" + instancesUnused + " unused)");
        }

        private int m_initialSize;
        private GameObject m_prefab;
        private List<GameObject> m_activeList;
        private List<GameObject> m_inactiveList;
        private GameObject m_group;

        /// <summary>
        /// Highest number of instances active at once, updated on each Get.
        /// </summary>
        private int m_maxActiveItems;
        private int m_instanceCount;
    }

    internal class PagedList<T> : List<T>
    {
        /// <summary>
        /// Copies the given list, so paging leaves the original unchanged.
        /// </summary>
        public PagedList(List<T> list)
            : base(list)
        {
        }
        public bool IsEmpty { get { return Count == 0; }}

        public List<T> CurrentPage { get; set; }
        /// <summary>
        /// Removes and returns up to pageSize items from the front, also stored in CurrentPage; 25
        /// items with pageSize 10 give 10, 10, 5, then null once empty.
        /// </summary>
        public List<T> NextPage(uint pageSize)
        {
            CurrentPage = null;
            int mod = Count;
            if (mod > 0) // If empty: return null
            {
                // A list exactly pageSize long takes the else branch and is returned whole.
                if (mod > pageSize)
                {
                    CurrentPage = GetRange(0, (int) pageSize);
                    RemoveRange(0, (int) pageSize);
                }
                else
                {
                    CurrentPage = new List<T>(this);
                    Clear();
                }
            }
            return CurrentPage;
        }
    }
}
