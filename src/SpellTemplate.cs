/*
 * Builds a spell's shape. It instantiates the template prefab under itself and collects the world
 * positions of its "Waypoints" children in order. It turns those into a spline, then meshes both
 * the line and its shadow from that spline. The spline points are kept for the cast controller.
 */
using System.Collections.Generic;
using Unicorn;
using UnityEngine;

public class SpellTemplate : MonoBehaviour
{
	[SerializeField]
	MeshFilter CustomLineRenderer;
    
	[SerializeField]
	MeshFilter ShadowLineRenderer;

    Vector3[] _splinePositions;

    public void Init(string spellId)
    {
	    // spellId selects a prefab under Resources/SpellTemplates.
	    GameObject spellHotspot = Instantiate(Resources.Load ( "SpellTemplates/" + spellId ) ) as GameObject;
	    // Assigning parent this way keeps world position, so the waypoints stay where the prefab
	    // spawned them.
	    spellHotspot.transform.parent = transform;

	    List<Vector3> curveNodes = GetWaypoints(spellHotspot.transform);

	    _splinePositions = LineRendererUtils.CreateSplineFromWayPoints( curveNodes  ) ;
	    
	    CustomLineRenderer.mesh = LineRendererUtils.GenerateLineMeshFromPositions( _splinePositions, .1f);
	    ShadowLineRenderer.mesh = LineRendererUtils.GenerateLineMeshFromPositions( _splinePositions, .1f);
    }

    public Vector3[] GetSplinePositions()
    {
	    return _splinePositions;
    }
    
    public List<Vector3> GetWaypoints(Transform waypointsGameObject) 
    {
        // Expects a child named "Waypoints"; child order sets the curve direction, so the first
        // child is where tracing must start.
        Transform waypoints = waypointsGameObject.FindChild ( "Waypoints" ) ;
        List<Vector3> poss = new List<Vector3> ();

        for (int i = 0; i < waypoints.childCount; i ++) 
        {
            poss.Add (waypoints.GetChild (i).position);
        }
        
        return poss;
    }
}
