/*
 * Keeps a zero-based page index and, on each change, refreshes both arrow sprites and click items
 * and raises OnPageChanged with the new index. The arrow handlers hold the index within
 * 0..PageCount-1, and kNoPage (-1) means there are no pages.
 */
using UnityEngine;

namespace Unicorn.UI
{
	/// <summary>
	/// Drives the previous and next page buttons.
	/// </summary>
	internal class PagingUi : MonoBehaviour
	{
		private const int kNoPage = -1;

		public delegate void OnPageChangedEventHandler(int newPageIndex);

		[SerializeField]
		private tk2dBaseSprite PreviousArrow;

		[SerializeField]
		private tk2dUIItem PreviousUiItem;

		[SerializeField]
		private tk2dBaseSprite NextArrow;

		[SerializeField]
		private tk2dUIItem NextUiItem;

		private int _arrowEnabledId;
		private int _arrowDisabledId;

		private int _currentPageIndex = kNoPage;

		public event OnPageChangedEventHandler OnPageChanged;

		public int CurrentPageIndex
		{
			get
			{
				return _currentPageIndex;
			}

			set
			{
				if (_currentPageIndex != value)
				{
					// With no pages, any assignment collapses to kNoPage; otherwise the value is
					// stored as given.
					if (PageCount > 0)
					{
						_currentPageIndex = value;
					}
					else
					{
						_currentPageIndex = kNoPage;
					}

					UpdatePageButtons();

					if (OnPageChanged != null)
					{
						OnPageChanged(_currentPageIndex);
					}
				}
			}
		}

		public int PageCount { get; private set; }

		private void Awake()
		{
			// The ids come from the arrows' initial sprites, so the prefab must show Next enabled
			// and Previous disabled when Awake runs.
			_arrowEnabledId = NextArrow.spriteId;
			_arrowDisabledId = PreviousArrow.spriteId;

			PreviousUiItem.OnClick += OnPagePrevious;
			NextUiItem.OnClick += OnPageNext;
		}

		public void Init(int pageCount, int startingPageIndex = 0)
		{
			PageCount = pageCount;
			// Resetting first makes the setter see a change, so the buttons refresh and
			// OnPageChanged fires; Init(3) gives page 0 with only Next enabled.
			_currentPageIndex = kNoPage;
			CurrentPageIndex = startingPageIndex;
		}

		private void OnPagePrevious()
		{
			if (_currentPageIndex > 0)
			{
				CurrentPageIndex--;
			}
		}

		private void OnPageNext()
		{
			if (_currentPageIndex < PageCount - 1)
			{
				CurrentPageIndex++;
			}
		}

		private void UpdatePageButtons()
		{
			// Yep, index of 0 = page 1 which is a weird index, but it is what it is.
			var hasPrev = _currentPageIndex > 0;
			SetArrowState(PreviousArrow, PreviousUiItem, hasPrev);

			// The >= 0 test disables Next for kNoPage; with PageCount 3, index 2 fails the check 2
			// < 2.
			var hasNext = (_currentPageIndex >= 0) && (_currentPageIndex < PageCount - 1);
			SetArrowState(NextArrow, NextUiItem, hasNext);
		}

		private void SetArrowState(tk2dBaseSprite sprite, tk2dUIItem uiItem, bool enabled)
		{
			if (enabled)
			{
				sprite.SetSprite(_arrowEnabledId);
				// The enabled sprite is drawn for Next and mirrored for Previous; the disabled
				// sprite is drawn for Previous and mirrored for Next.
				sprite.FlipX = sprite != NextArrow;
				uiItem.enabled = true;
			}
			else
			{
				sprite.SetSprite(_arrowDisabledId);
				sprite.FlipX = sprite == NextArrow;
				uiItem.enabled = false;
			}
		}
	}
}
