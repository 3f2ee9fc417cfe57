using UnityEngine;
using System.Collections;

public class MapCloud : MonoBehaviour
{
    private const float kRandomMin = 0.75f;
    private const float kRandomMax = 1.80f;

    [SerializeField] private tk2dSprite CloudSprite;
    [SerializeField] private float MaxY;
    [SerializeField] private float MinY;

    private float _minX;
    private float _maxX;
    private Vector2 _boundsSize;
    private Vector3 _resetPos;
    private float _movementTimeForFullDistance;

    /// <summary>
    /// minX and maxX span the full content; minStartX and maxStartX only pick the first position.
    /// The full travel time is jittered by plus or minus 10 percent per cloud.
    /// </summary>
    public void Init(float minX, float maxX, float minStartX, float maxStartX, float movementTimeForFullDistance, float zAdjust)
    {
        _minX = minX;
        _maxX = maxX;
        _movementTimeForFullDistance = movementTimeForFullDistance * Random.Range(0.90f, 1.10f);

        if (CloudSprite)
        {
            _boundsSize = CloudSprite.GetBounds().size;

            Vector3 pos = new Vector3(Random.Range(minStartX, maxStartX), Random.Range(MinY, MaxY), transform.localPosition.z + zAdjust);
            transform.localPosition = pos;

            // The reset point sits one sprite width left of minX, so a cloud is fully off the
            // content before it wraps.
            _resetPos = new Vector3(minX - CloudSprite.GetBounds().size.x, pos.y, pos.z);

            //We need to add the size of the sprite to the total to correctly calculate the distance that the cloud will actually have to travel
            float fullDistance = maxX - minX + _boundsSize.x;

            //As clouds start in random places we need to check the start position to get the actual distance and then re-calculate the movement time for the remaining distance
            float remainingDistance = pos.x - minX + _boundsSize.x;

            // The first pass is scaled by how much of the route is left. A cloud starting halfway
            // along takes about half the full time.
            StartCoroutine(MoveToPositionRoutine(_resetPos, (remainingDistance / fullDistance) * GetSlightlyRandomisedMovementTime()));
        }
    }

    private float GetSlightlyRandomisedMovementTime()
    {
        return _movementTimeForFullDistance * Random.Range(kRandomMin, kRandomMax);
    }

    /// <summary>
    /// Speed is the remaining distance over the duration, in units per second.
    /// </summary>
    private IEnumerator MoveToPositionRoutine(Vector3 resetPos, float duration)
    {
        float speed = (transform.localPosition.x - resetPos.x) / duration;

        while (transform.localPosition.x > resetPos.x)
        {
            // The step uses fixedDeltaTime while the loop runs once per rendered frame, so the
            // cloud's speed changes with frame rate.
            float dist = Time.fixedDeltaTime * speed;

            transform.localPosition -= new Vector3(dist, 0);

            yield return new WaitForEndOfFrame();
        }
        RestartMovement();
    }

    private void RestartMovement()
    {
        // After wrapping, the cloud restarts one sprite width past maxX at a new random height, so
        // the full run is retimed with fresh jitter.
        Vector3 restartPos = new Vector3(_maxX + _boundsSize.x, Random.Range(MinY, MaxY), transform.localPosition.z);
        transform.localPosition = restartPos;
            
        float fullDistance = _maxX - _minX + _boundsSize.x; //We need to add the size of the sprite to the total to correctly calculate the distance that the cloud will actually have to travel
        float remainingDistance = restartPos.x - _minX + _boundsSize.x; //As clouds start in random places we need to check the start position to get the actual distance and then re-calculate the movement time for the remaining distance

        StartCoroutine(MoveToPositionRoutine(_resetPos, (remainingDistance / fullDistance) * GetSlightlyRandomisedMovementTime()));
    }
}
