/*
 * Lets two hold-to-scroll buttons move a scrollable area and dims each button when it can go no
 * further. Awake subscribes each button's press and release events to set or clear a flag, and
 * Update reads those flags every frame. Update also takes the area's current value first, so a
 * drag made elsewhere is picked up before the buttons adjust it.
 */
using UnityEngine;

public class ScrollButtons : MonoBehaviour {
	[SerializeField]
	private tk2dUIScrollableArea ScrollableArea;

	[SerializeField]
	private tk2dUIItem ButtonLess;

	[SerializeField]
	private tk2dSprite ButtonLessRenderer;

	[SerializeField]
	private tk2dUIItem ButtonMore;

	[SerializeField]
	private tk2dSprite ButtonMoreRenderer;

	[SerializeField]
	private float Speed = 2f;

	[SerializeField]
	private float Alpha = 0.3f;

	private float _value;

	private bool _less;

	private bool _more;

	void Awake()
	{
		if( ButtonLess != null )
		{
			ButtonLess.OnDown += (ButtonLess_OnDown);
			ButtonLess.OnUp += (ButtonLess_OnUp);
		}

		if( ButtonMore != null )
		{
			ButtonMore.OnDown += (ButtonMore_OnDown);
			ButtonMore.OnUp += (ButtonMore_OnUp);
		}

		// A value outside the 0 to 1 scroll range; the first Update replaces it with the area's
		// real value.
		_value = -1f;
	}

	void ButtonMore_OnUp ()
	{
		_more = false;
	}

	void ButtonMore_OnDown ()
	{
		_more = true;
	}

	void ButtonLess_OnUp ()
	{
		_less = false;
	}

	void ButtonLess_OnDown ()
	{
		_less = true;
	}

	void Update()
	{
		if( _value != ScrollableArea.Value )
		{
			_value = ScrollableArea.Value;
		}

		if( _more )
		{
			// Speed is a fraction of the whole range per second: at Speed 2 and 0.016 s per frame
			// the value moves by 0.032, so a full sweep from 0 to 1 takes half a second.
			_value += Time.deltaTime * Speed;
			if( _value > 1f )
			{
				_value = 1f;
			}
			ScrollableArea.Value = _value;
		}

		if( _less )
		{
			_value -= Time.deltaTime * Speed;
			if( _value < 0f )
			{
				_value = 0f;
			}
			ScrollableArea.Value = _value;
		}

		if( ButtonLessRenderer != null )
		{
			// When the visible area is longer than the content there is nothing to scroll, so both
			// buttons are dimmed whatever the value.
			bool notScrollable = (ScrollableArea.VisibleAreaLength > ScrollableArea.ContentLength);

			ButtonLessRenderer.color = new Color( 1f, 1f, 1f, _value > 0f && !notScrollable ? 1f : Alpha );
			ButtonMoreRenderer.color = new Color( 1f, 1f, 1f, _value < 1f && !notScrollable ? 1f : Alpha );
		}
	}
}
