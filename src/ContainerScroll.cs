/*
 * Drives an endless vertical wheel of name entries. Touch swipes, arrow buttons and a random-pick
 * request all feed one velocity, and Update turns that velocity into movement of every child of
 * the content container. Entries that pass the upper or lower bound jump to the opposite end, and
 * three rotating indices track the top, bottom and chosen child, so the list wraps without
 * reordering the hierarchy. Each frame the velocity is clamped, damped and pulled toward lining up
 * the chosen entry with the glow marker, so the wheel settles on a name. Init must run first
 * because it sets the bounds and subscribes to the gesture events.
 */
using UnityEngine;


using System;
using CMS;
using Rennelor;
using Rennelor.Tools.Extensions;


public class ContainerScroll : MonoBehaviour
{
    [SerializeField]
    private Collider ScrollCollider;
    [SerializeField]
    private Transform ContentContainer;
    [SerializeField]
    private Transform NameGlow;

    private float _sensitivity;
    private float _upperBound;
    private float _bottomBound;
    private float _entryHeight;
    /// <summary>
    /// Child indices of the current top, bottom and centred entries. They rotate as entries wrap,
    /// so child order in the hierarchy never changes.
    /// </summary>
    private int _indexFirstEntry;
    private int _indexLastEntry;
    private int _indexChosenEntry;

    private bool _dragStartedInScrollContainer;
    private bool _keepScrollingByInertia;
    private bool _scrollForRandomName;
    /// <summary>
    /// Signed value in screen pixels. Drags set it from the swipe's vertical delta, and a positive
    /// value moves entries up.
    /// </summary>
    private float _velocity;

    private float _retardationConstant;
    private float _maxVelocity;

    private float _screenHeight;

    private bool _isArrowUpPressed;
    private bool _isArrowDownPressed;

    private Transform _chosenRandomName;



    public void Init(float entryHeight)
    {
        _screenHeight = Screen.height;
        // UpdateVelocity clamps the speed to one screen height in either direction.
        _maxVelocity = _screenHeight;
        _sensitivity = 30.0f;
        _retardationConstant = 3.0f;

        _indexFirstEntry = 0;
        _indexLastEntry = ContentContainer.childCount - 1;
        // With 20 children, the chosen entry starts at index 10, the middle of the list.
        _indexChosenEntry = ContentContainer.childCount / 2;

        _entryHeight = entryHeight;

        // Example: 20 children of height 0.9 give an upper bound of 9 and a bottom bound of -9.
        // The window is exactly childCount entries tall, so moving an entry by childCount times
        // the height keeps the spacing even.
        _upperBound = (ContentContainer.childCount / 2) * entryHeight;
        _bottomBound = _upperBound - ContentContainer.childCount * entryHeight;

        AddGestureFunctions();
    }


    void Update()
    {
        // Comparing against Epsilon with Mathf.Approximately is a near-zero test. Once the
        // velocity decays there, inertia stops until something sets it again.
        bool velocityIsZero = Mathf.Approximately(_velocity, Mathf.Epsilon);
        if (_keepScrollingByInertia && !velocityIsZero)
        {
            UpdateAllEntryPositions(_velocity);
            UpdateBoundaryEntryPositions();
            UpdateVelocity();
        }

        if (velocityIsZero)
        {
            _keepScrollingByInertia = false;
        }

        // Random-name steering runs before arrow input, and the arrows are ignored while it is
        // active.
        ScrollForRandomName();

        if (_isArrowUpPressed && !_scrollForRandomName)
        {
            _keepScrollingByInertia = true;
            SpinWheelUp();
        }

        if (_isArrowDownPressed && !_scrollForRandomName)
        {
            _keepScrollingByInertia = true;
            SpinWheelDown();
        }
    }

    public void StopAnyScrolling()
    {
        _scrollForRandomName = false;
        _keepScrollingByInertia = false;
        _velocity = 0.0f;
    }


    private void OnContainerTouchDown(Vector2 pos)
    {
        if (HitScrollContainer(pos))
        {
            _scrollForRandomName = false;
            _velocity = 0.0f;
        }
    }

    private void OnContainerTouchUp(Vector2 pos)
    {
        if (_dragStartedInScrollContainer || HitScrollContainer(pos))
        {
            _dragStartedInScrollContainer = false;
            // Spring term, the same as in UpdateVelocity: the glow-to-chosen offset minus 0.25,
            // scaled by screenHeight/160, which gives 6.75 per unit on a 1080-pixel screen. A
            // release slower than this pull is replaced by it, so the wheel snaps toward a name.
            float velocityOffset = (NameGlow.position.y - ContentContainer.GetChild(_indexChosenEntry).position.y - 0.25f) * _screenHeight / 160.0f;
            if (_velocity < Mathf.Abs(velocityOffset) && _velocity > -Mathf.Abs(velocityOffset))
            {
                _velocity = velocityOffset;
            }

            _keepScrollingByInertia = true;
        }

    }

    private void OnContainerDragStart(SwipeInfo sw)
    {
        // Drags are ignored while an arrow is held. A drag takes ownership only if it begins over
        // the collider, and keeps it until release.
        if (HitScrollContainer(sw.startPoint) && !_isArrowUpPressed && !_isArrowDownPressed)
        {
            _dragStartedInScrollContainer = true;
            _velocity = sw.endPoint.y - sw.startPoint.y;

            UpdateAllEntryPositions(_velocity);
            UpdateBoundaryEntryPositions();
        }
    }

    private void OnContainerDrag(SwipeInfo sw)
    {

        if (_dragStartedInScrollContainer)
        {
            _velocity = sw.endPoint.y - sw.startPoint.y;

            UpdateAllEntryPositions(_velocity);
            UpdateBoundaryEntryPositions();
        }

    }

    private void OnContainerDragEnd(SwipeInfo sw)
    {
        if (_dragStartedInScrollContainer)
        {
            _dragStartedInScrollContainer = false;
            _keepScrollingByInertia = true;
        }

    }

    private void ScrollForRandomName()
    {
        if (_scrollForRandomName)
        {
            // Adds screenHeight/25 of velocity each frame in a fixed direction until the target is
            // within 0.5 world units of the glow. The wheel whose object name contains "First"
            // pushes positive, and any other wheel pushes negative.
            if (_chosenRandomName.position.y < NameGlow.position.y - 0.5f || _chosenRandomName.position.y > NameGlow.position.y + 0.5f)
            {
                if (this.gameObject.name.Contains("First"))
                {
                    _velocity += _screenHeight / 25.0f;
                }
                else
                {
                    _velocity -= _screenHeight / 25.0f;
                }
                _keepScrollingByInertia = true;
            }
            else
            {
                _scrollForRandomName = false;
            }
        }
    }

    void SpinWheelUp()
    {
        _velocity -= _screenHeight / 25.0f;
    }

    void SpinWheelDown()
    {
        _velocity += _screenHeight / 25.0f;
    }

    public void OnArrowUpPressed()
    {
        _isArrowUpPressed = true;
    }

    public void OnArrowDownPressed()
    {
        _isArrowDownPressed = true;
    }

    public void OnArrowUpReleased()
    {
        _isArrowUpPressed = false;
    }

    public void OnArrowDownReleased()
    {
        _isArrowDownPressed = false;
    }



    private void UpdateVelocity()
    {
        _velocity = Mathf.Clamp(_velocity, -_maxVelocity, _maxVelocity);
        // The damping factor is |1 - 3·dt|, about 0.95 at 60 frames per second, so speed decays
        // exponentially. The added spring term keeps pulling toward the glow, and that pull is
        // what finally centres a name.
        _velocity *= Mathf.Abs(1.0f - _retardationConstant * Time.deltaTime);
        _velocity += (NameGlow.position.y - ContentContainer.GetChild(_indexChosenEntry).position.y - 0.25f) * _screenHeight / 160.0f;
    }

    private Vector3 GetNewPosition(int indexEntry, float deltaY)
    {
        return ContentContainer.GetChild(indexEntry).localPosition + deltaY * Vector3.up;
    }

    private void UpdateAllEntryPositions(float delta)
    {
        for (int i = 0, n = ContentContainer.childCount; i < n; i++)
        {
            // Converts velocity into a per-frame local offset. Example: velocity 1080 on a
            // 1080-pixel screen at dt 1/60 moves each entry 1 × 0.0167 × 30 ≈ 0.5 units.
            ContentContainer.GetChild(i).localPosition = GetNewPosition(i, delta / _screenHeight * Time.deltaTime * _sensitivity);
        }
    }

    private void UpdateBoundaryEntryPositions()
    {
        // At most one entry per end is wrapped per call, so larger jumps are resolved over later
        // frames.
        if (ContentContainer.childCount > 0 && NeedsToBeMovedDown(ContentContainer.GetChild(_indexFirstEntry)))
        {
            MoveFirstEntryDown();
        }

        if (ContentContainer.childCount > 0 && NeedsToBeMovedUp(ContentContainer.GetChild(_indexLastEntry)))
        {
            MoveLastEntryUp();
        }
    }

    private bool NeedsToBeMovedDown(Transform entry)
    {
        return entry.localPosition.y > _upperBound;
    }

    private bool NeedsToBeMovedUp(Transform entry)
    {
        return entry.localPosition.y < _bottomBound;
    }

    private void MoveFirstEntryDown()
    {
        // Shifting by childCount × entryHeight puts the top entry one step below the bottom one.
        // The next child then becomes the top, and the chosen index advances by one, wrapping with
        // modulo.
        ContentContainer.GetChild(_indexFirstEntry).localPosition = GetNewPosition(_indexFirstEntry, ContentContainer.childCount * -_entryHeight);

        _indexLastEntry = _indexFirstEntry;
        _indexFirstEntry = (_indexFirstEntry + 1) % ContentContainer.childCount;
        _indexChosenEntry = (_indexChosenEntry + 1) % ContentContainer.childCount;
    }

    private void MoveLastEntryUp()
    {
        ContentContainer.GetChild(_indexLastEntry).localPosition = GetNewPosition(_indexLastEntry, ContentContainer.childCount * _entryHeight);

        _indexFirstEntry = _indexLastEntry;
        // _indexFirstEntry already holds the old last index at this point. The new last is one
        // before it, or wraps to the final child when it was 0.
        _indexLastEntry = _indexLastEntry != 0 ? (_indexFirstEntry - 1) : (ContentContainer.childCount - 1);
        _indexChosenEntry = _indexChosenEntry != 0 ? (_indexChosenEntry - 1) : (ContentContainer.childCount - 1);
    }

    private bool HitScrollContainer(Vector2 touchPosition)
    {
        if (ScrollCollider != null)
        {
            RaycastHit hit;
            var ray = MonoBehaviourSingleton<GUICamera>.Instance.GetCamera().ScreenPointToRay(touchPosition);
            // The ray is cast from the GUI camera and limited to 100 units. With no collider set,
            // no touch counts as a hit.
            return ScrollCollider.Raycast(ray, out hit, 100.0f);
        }
        return false;
    }

    public int GetIndexChosenName()
    {
        return _indexChosenEntry;
    }

    public void RandomizeName(bool randomizeFirstNames)
    {
        // Starts only when the wheel is nearly still: speed below screenHeight/21.6, which is 50
        // on a 1080-pixel screen.
        if (_velocity < _screenHeight / 21.6f && _velocity > -_screenHeight / 21.6f)
        {
            // Integer Random.Range excludes its max. With 24 children the offset is 6 or 7; with
            // 20 children it is always 5.
            int randomNameIndex = UnityEngine.Random.Range(ContentContainer.childCount / 4, ContentContainer.childCount / 3);
            int chosenIndex;
            if (randomizeFirstNames)
            {
                // The first-name wheel targets an entry ahead of the chosen one and the other
                // wheel targets one behind it, each wrapped back into range.
                chosenIndex = (_indexChosenEntry + randomNameIndex) % ContentContainer.childCount;
            }
            else
            {
                chosenIndex = _indexChosenEntry - randomNameIndex;
                if (chosenIndex < 0)
                {
                    chosenIndex = ContentContainer.childCount + chosenIndex;
                }
            }
            _chosenRandomName = ContentContainer.GetChild(chosenIndex);

            _scrollForRandomName = true;
        }
    }

    void MoveAllEntriesUp()
    {
        for (int i = 0, n = ContentContainer.childCount; i < n; i++)
        {
            ContentContainer.GetChild(i).localPosition = GetNewPosition(i, _entryHeight);
        }
    }

    public bool IsNameChosen()
    {
        // Counts as settled when the speed is under screenHeight/360, which is 3 on a 1080-pixel
        // screen.
        return (_velocity > -_screenHeight / 360.0f && _velocity < _screenHeight / 360.0f);
    }

    public void ChangeAlphaNames(float alphaValue)
    {
        int childCount = ContentContainer.childCount;
        if (childCount > 0)
        {
            // Sets alpha on six entries, from chosen-3 through chosen+2. Adding childCount before
            // the modulo wraps negative indices.
            for (int i = _indexChosenEntry - 3; i < _indexChosenEntry + 3; ++i)
            {
                ContentContainer.GetChild((i + childCount) % ContentContainer.childCount).GetComponent<TMPro.TextMeshPro>().color = ContentContainer.GetChild((i + childCount) % ContentContainer.childCount).GetComponent<TMPro.TextMeshPro>().color.WithA(alphaValue);
            }
        }
    }

    public void AddGestureFunctions()
    {
        // The handlers stay subscribed to these static gesture events until RemoveGestureFunctions
        // runs.
        IT_Gesture.onTouchDownPosE += OnContainerTouchDown;
        IT_Gesture.onTouchUpPosE += OnContainerTouchUp;


        IT_Gesture.onSwipeStartE += OnContainerDragStart;
        IT_Gesture.onSwipingE += OnContainerDrag;
        IT_Gesture.onSwipeEndE += OnContainerDragEnd;
    }

    public void RemoveGestureFunctions()
    {

        IT_Gesture.onTouchDownPosE -= OnContainerTouchDown;
        IT_Gesture.onTouchUpPosE -= OnContainerTouchUp;


        IT_Gesture.onSwipeStartE -= OnContainerDragStart;
        IT_Gesture.onSwipingE -= OnContainerDrag;
        IT_Gesture.onSwipeEndE -= OnContainerDragEnd;
    }

}
