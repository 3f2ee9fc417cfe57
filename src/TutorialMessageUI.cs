/*
 * Places and animates the tutorial message: a text box plus a pointer that travels along a Bezier
 * curve toward the target point and then bobs back and forth. Placement offsets depend on which
 * quadrant the target lies in, and they point toward the world origin. Fades set AlphaFader.Alpha
 * over 0.25 seconds.
 */
using Localisation;
using System;
using TMPro;
using UnityEngine;

public class TutorialMessageUI : MonoBehaviour
{
    [SerializeField] private TextMeshPro Text;
    [SerializeField] private GameObject MessageBox;
    [SerializeField] private Transform PointerTransform;
    [SerializeField] private Transform Pointer;
    [SerializeField] private AlphaFader AlphaFader;

    private void Awake()
    {
        Text.alignment = TextAlignmentOptions.Center;
        Pointer.localPosition = 0.4f*Vector3.left + 0.4f*Vector3.forward;
    }

    public void SetHandActive(bool isActive)
    {
        Pointer.gameObject.SetActive(isActive);
    }

    public void FadeInMessage()
    {
        LeanTween.value(gameObject, 0f, 1f, 0.25f).setOnUpdate(value =>
        {
            AlphaFader.Alpha = value;
        });
    }

    public void FadeOutMessage(Action onComplete)
    {
        var tween = LeanTween.value(gameObject, 1f, 0f, 0.25f);
        tween.setOnUpdate(value => { AlphaFader.Alpha = value; });
        tween.setOnComplete(() =>
        {
            if(onComplete != null) { onComplete(); }
        });
    }

    public void SetPositionAndText(Vector2 position, string text)
    {
        // Stops any running fade and the previous element's ping-pong loop before new tweens
        // start.
        LeanTween.cancel(gameObject);
        LeanTween.cancel(PointerTransform.gameObject);

        Localiser.ReassignMeshMaterial(Text);
        Text.text = text;

        var pointerDestinationTweak = Vector2.zero;
        var messageBoxDestinationTweak = Vector2.zero;

        // Worked example for position (2, -1): x >= 0 and y < 0 give a pointer offset of (-3, 3.4)
        // and a box offset of (2, -0.8). The MessageBox therefore lands at (-1, 2.4) and the
        // pointer starts at (1, 1.6).
        if (position.x < 0f)
        {
            pointerDestinationTweak += 3f*Vector2.right;
            messageBoxDestinationTweak += 2f*Vector2.left;
        }
        else
        {
            pointerDestinationTweak += 3f*Vector2.left;
            messageBoxDestinationTweak += 2f*Vector2.right;
        }

        if (position.y < 0f)
        {
            pointerDestinationTweak += 3.4f*Vector2.up;
            messageBoxDestinationTweak += 0.8f*Vector2.down;
        }
        else
        {
            pointerDestinationTweak += 3.4f*Vector2.down;
            messageBoxDestinationTweak += 0.8f*Vector2.up;
        }

        var pointerDestination = position + pointerDestinationTweak;
        var messageBoxDestination = pointerDestination + messageBoxDestinationTweak;

        MessageBox.transform.position = new Vector3(pointerDestination.x, pointerDestination.y,
            MessageBox.transform.position.z);

        PointerTransform.transform.position = new Vector3(messageBoxDestination.x, messageBoxDestination.y,
            PointerTransform.transform.position.z);



		var startDestination = new Vector3(position.x, position.y, PointerTransform.transform.position.z);
		var intermediateDestination =
	    new Vector3(Mathf.Lerp(position.x, PointerTransform.transform.position.x, 0.5f), PointerTransform.transform.position.y,
	        PointerTransform.transform.position.z);
        
		// The intermediate point serves as both control points of the cubic curve, which runs from
		// the pointer's start to the target position.
		var path = new []
	    {
		    PointerTransform.transform.position,
			intermediateDestination,
		    intermediateDestination,
			startDestination
	    };

	    var lTPath = new LTBezierPath(path);
	    const float tutorialPointerAnimationTime = 0.6f;
		// The tween below stops the curve at parameter 0.6, short of the target. The bounce point
		// lies 0.5 units further from the target than that stopping point.
		var bounceBackPoint = lTPath.point(tutorialPointerAnimationTime) + 0.5f * Vector3.Normalize(lTPath.point(tutorialPointerAnimationTime) - new Vector3(position.x, position.y, startDestination.z));


		LeanTween.value(gameObject, 0f, tutorialPointerAnimationTime, 0.6f).setOnUpdate((value) =>
	    {        
	        PointerTransform.transform.position = lTPath.point(value);
		    Vector2 dir = (Vector2)(lTPath.point(value) - lTPath.point(value - 0.01f));
			// The angle follows the travel direction, sampled 0.01 back along the curve, and is
			// mirrored when the target is below the origin.
			float angle = Vector2.Angle(dir, Vector2.left) + 90;
            if(position.y < 0f) { angle = 180 - angle; }
            PointerTransform.transform.localRotation = Quaternion.Euler(0f, 0f, -angle);
        }).setOnComplete(() =>
	    {			
		    // Loops between the stopping point and the bounce point until SetPositionAndText
		    // cancels tweens on the pointer.
		    LeanTween.move(PointerTransform.gameObject, bounceBackPoint, 0.5f).setLoopPingPong().setEase(LeanTweenType.easeOutQuad);
		});
    }
}
