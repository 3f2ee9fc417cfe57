/*
 * Bobs and wobbles a loading image while it is enabled. OnEnable resets speeds and rotation,
 * restores the position Start captured and starts MoveLoadingImage. Each frame that coroutine
 * accelerates the image up or down around a 0.03-unit band above the original height. It also
 * tilts the image around x, flipping direction past a limit, and after the first flip it adds a y
 * wobble.
 */
using System.Collections;
using UnityEngine;

public class LoadingScreenImageMovement : MonoBehaviour
{
	/// <summary>
	/// OnEnable overwrites these starting values before the coroutine reads them.
	/// </summary>
	private float _xRotation = 30f;
	private float _yRotation = 40f;
	
	private float _yMovementDirection = 1f;
	private float _yMovementAcceleration = 0.1f;
	private float _yMovementActualSpeed = 0f;

	private const float _MIN_ROTATION = 0.08f;
	private bool _desyncRotations = false;

	/// <summary>
	/// Zero means not captured yet; the first OnEnable runs before Start, so only later enables
	/// restore the position.
	/// </summary>
	private Vector3 _originalLocalPosition = Vector3.zero;

	private void OnEnable()
	{
		_xRotation = 7f;
		_yRotation = 10f;

		_yMovementDirection = 1f;
		_yMovementAcceleration = 0.008f;
		_yMovementActualSpeed = 0f;

		_desyncRotations = false;

		transform.rotation = new Quaternion(0f, 0f, 0f, 0f);
		
		if (_originalLocalPosition != Vector3.zero)
		{
			transform.localPosition = _originalLocalPosition;
		}

		StartCoroutine("MoveLoadingImage");
	}

	private void Start()
	{
		_originalLocalPosition = transform.localPosition;
	}

	private IEnumerator MoveLoadingImage()
	{
		while (isActiveAndEnabled)
		{
			Vector3 pos = transform.localPosition;

			// The direction flips the acceleration, not the speed, so the image overshoots and
			// swings like a spring; at 0.008 per frame, speed reaches 0.08 after 10 frames.
			_yMovementActualSpeed += _yMovementAcceleration * _yMovementDirection;
			transform.localPosition = new Vector3(pos.x, pos.y + Time.deltaTime * _yMovementActualSpeed, pos.z);

			if (transform.localPosition.y > _originalLocalPosition.y + 0.03f)
			{
				_yMovementDirection = -1f;
			}
			else if (transform.localPosition.y < _originalLocalPosition.y)
			{
				_yMovementDirection = 1f;
			}


			transform.Rotate(Time.deltaTime * Vector3.right * _xRotation);

			// Compares the quaternion's x component, not degrees: 0.08 is about a 9.2-degree tilt.
			if (transform.rotation.x > _MIN_ROTATION || transform.rotation.x < -_MIN_ROTATION)
			{
				_xRotation = -_xRotation;
				_desyncRotations = true;
			}

			if (_desyncRotations)
			{
				transform.Rotate(Time.deltaTime * Vector3.up * _yRotation); // Y rotation at alternating angles

				if (transform.rotation.y > _MIN_ROTATION || transform.rotation.y < -_MIN_ROTATION)
				{
					_yRotation = -_yRotation;
				}
			}

			yield return null;
		}

		yield return null;
	}
}
