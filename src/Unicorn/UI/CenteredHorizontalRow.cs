/*
 * Lays out copies of a prefab in one horizontal row centred on the row's parent. Init creates a
 * holder object for each item, carrying a BoundsMeasurer that combines the world bounds of every
 * renderer in the holder's hierarchy. Layout measures each holder, moves its minimum corner to the
 * row origin and places the items left to right with fixed padding. Init must run before Layout or
 * the indexer, and Layout throws if any item has no renderer.
 */
using System;
using Rennelor.Tools.Extensions;
using UnityEngine;

// ===== CenteredHorizontalRow.cs =====
namespace Unicorn.UI
{
	internal class BoundsMeasurer : MonoBehaviour
	{
		private Bounds _bounds;
		private bool _rendererFound;

		public Bounds Bounds
		{
			get
			{
				if (!_rendererFound) {throw new Exception("No renderers measured!");}

				return _bounds;
			}
		}

		public void Measure()
		{
			// Reset on each call so bounds from an earlier measurement are not kept.
			_rendererFound = false;
			EncapsulateChildBounds(gameObject);
			if (!_rendererFound) {throw new Exception("Measured object has no renderers!");}
		}

		private void EncapsulateChildBounds(GameObject parent)
		{
			Renderer render = parent.GetComponent<Renderer>();

			if (render != null)
			{
				if (!_rendererFound)
				{
					// The first renderer found seeds the bounds, so a default empty box at the
					// origin is never included.
					_bounds = render.bounds;
					_rendererFound = true;
				} else {
					_bounds.Encapsulate(render.bounds.min);
					_bounds.Encapsulate(render.bounds.max);
				}
			}

			int childCount = parent.transform.childCount;
			
			for (int i = 0; i < childCount; ++i)
			{
				GameObject child = parent.transform.GetChild(i).gameObject;
				
				EncapsulateChildBounds(child);
			}
		}
	}

	public class CenteredHorizontalRow : MonoBehaviour
	{
		private Node[] _nodes;
		private float _padding;
		
		public GameObject this[int index]
		{
			get
			{
				return _nodes[index]._item;
			}
		}

		public int Length
		{
			get
			{
				return _nodes.Length;
			}
		}

		public void Init(GameObject prefab, int count, float padding)
		{
			_nodes = new Node[count];

			_padding = padding;

			for (int i = 0; i < Length; ++i)
			{
				GameObject parent = new GameObject(prefab.name + "Parent");
				parent.transform.SetParent(transform, true);

				// Written through the array element: Node is a struct, so assigning to a local
				// copy would leave _nodes unchanged.
				_nodes[i]._parent = parent.AddComponent<BoundsMeasurer>();

				_nodes[i]._item = GameObject.Instantiate(prefab);
				_nodes[i]._item.transform.SetParent(parent.transform, true);
			}
		}

		public void Layout()
		{
			float totalWidth = 0.0f;
			float minY = 0.0f;
			for (int i = 0; i < Length; ++i)
			{
				_nodes[i]._parent.Measure();

				Bounds bounds = _nodes[i]._parent.Bounds;

				totalWidth += bounds.size.x;

				Vector3 localMin = transform.InverseTransformPoint(bounds.min);
				// The row's y position comes from the bottom of the first item only.
				if (i == 0) {minY = transform.localPosition.y + localMin.y;}

				// Subtracting the local minimum puts the lower-left corner of each holder at the
				// row origin.
				_nodes[i]._parent.transform.localPosition -= localMin;
			}

			totalWidth += _padding * (Length - 1);

			// Shifts the row left by half its width to centre it.
			transform.localPosition = new Vector3(-totalWidth * 0.5f, minY, 0.0f);

			// Items sit at running x offsets: widths 2 and 3 with padding 0.5 give a total of 5.5,
			// a row x of -2.75, and items at x 0 and 2.5.
			float c = 0.0f;
			for(int i = 0; i < Length; ++i)
			{
				_nodes[i]._item.transform.localPosition = _nodes[i]._item.transform.localPosition.WithX(c);

				c += _nodes[i]._parent.Bounds.size.x;

				if (i < Length - 1)
				{
					c += _padding;
				}
			}
		}

		private struct Node
		{
			public BoundsMeasurer _parent;
			public GameObject _item;
		}
	}
}
