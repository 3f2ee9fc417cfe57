/*
 * Builds curve geometry from lists of points. GenerateLineMeshFromPositions turns a polyline into
 * a ribbon mesh with one quad per segment and UVs running along its length.
 * CreateSplineFromWayPoints resamples waypoints into a smooth cardinal spline that passes through
 * each of them, and its output array can serve as the mesh builder's positions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unicorn
{
    public static class LineRendererUtils
    {
        /// <summary>
        /// Needs at least two positions. The ribbon is offset in the XY plane by lineWidth on each
        /// side, so its full width is twice lineWidth.
        /// </summary>
        public static Mesh GenerateLineMeshFromPositions(Vector3[] positions, float lineWidth = 0.4f)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var uvs = new List<Vector2>();

            var perp = Vector3.zero;

            // Define the vertices that make up the 'ends' of the current quad
            Vector3 v1 = Vector3.zero, v2 = Vector3.zero, v3 = Vector3.zero, v4 = Vector3.zero;
            Vector3 currentPerp = Vector3.zero;
            var vectorCount = 0;
            var distanceList = new List<float>();
            var totalDistance = 0.0f;
            for(int i = 0; i < positions.Length; i++)
            {
                if(i != 0)
                {
                    totalDistance += Vector3.Distance(positions[i], positions[i - 1]);
                }
                distanceList.Add(totalDistance);
                if (i == 0)
                {
                    perp = positions[1] - positions[0];
                }
                else if(i == positions.Length - 1)
                {
                    perp = positions[i] - positions[i - 1];
                }
                else
                {
                    var v1Line = positions[i] - positions[i-1];
                    var v2Line = positions[i+1] - positions[i];
                    var v1Length = Vector3.Distance(positions[i], positions[i-1]);
                    var v2Length = Vector3.Distance(positions[i], positions[i+1]);
                    // At an interior point the direction blends the incoming and outgoing
                    // segments, weighted by the incoming segment's length: lengths 3 and 1 give a
                    // lerp of 0.75, so the outgoing segment counts three times as much.
                    var lerp = v1Length / (v1Length + v2Length);

                    perp = Vector3.Lerp(v1Line, v2Line, lerp);

                }

                perp.Normalize();
                if(i > 0)
                {
                    var p1 = positions[i-1];
                    var p2 = positions[i];
                    // Each quad uses the previous point's direction at its start and the current
                    // point's direction at its end, so neighbouring quads meet along the same edge
                    // but keep separate vertices.
                    var prevPerp = currentPerp;
                    var newPerp = perp;
                    // Rotating the direction by plus and minus 90 degrees about the z axis gives
                    // the left and right offsets.
                    v1 = p1 + (lineWidth * (Quaternion.AngleAxis(90f,Vector3.back) *  prevPerp));
                    v3 = p1 + (lineWidth * (Quaternion.AngleAxis(-90f,Vector3.back) * prevPerp));
                    v2 = p2 + (lineWidth * (Quaternion.AngleAxis(90f,Vector3.back) *  newPerp));
                    v4 = p2 + (lineWidth * (Quaternion.AngleAxis(-90f,Vector3.back) * newPerp));

                    vertices.Add(v1);
                    vertices.Add(v3);
                    vertices.Add(v2);
                    vertices.Add(v4);

                    // Indices 0 to 3 are start-left, start-right, end-left and end-right, which
                    // give the triangles (1, 2, 0) and (3, 2, 1).
                    triangles.AddRange(new[]
                    {
                        vectorCount + 1,
                        vectorCount + 2,
                        vectorCount,
                        vectorCount + 3,
                        vectorCount + 2,
                        vectorCount + 1

                    });
                    vectorCount += 4;
                }
                currentPerp = perp;
            }

            for(int i = 1; i < positions.Length; i++)
            {
                // U is the distance along the line divided by the total length; for the points
                // (0,0), (3,0), (3,4), the second quad spans U from 3/7 to 1. V is 1 on the left
                // edge and 0 on the right edge.
                var uvStartU = distanceList[i - 1] / totalDistance;
                var uvEndU = distanceList[i] / totalDistance;
                uvs.AddRange(new[]
                {
                    new Vector2(uvStartU, 1f),
                    new Vector2(uvStartU, 0f),
                    new Vector2(uvEndU, 1f),
                    new Vector2(uvEndU, 0f)
                });
            }

            var mesh = new Mesh
            {
                vertices = vertices.ToArray(),
                triangles = triangles.ToArray(),
                uv = uvs.ToArray()
            };

            return mesh;
        }

        /// <summary>
        /// Tension of the cardinal spline; a value of 0.5 would give the Catmull-Rom curve.
        /// </summary>
        private static float tau = 0.6f;

        public static Vector3[] CreateSplineFromWayPoints(List<Vector3> positions)
        {
            // Extra points 0.3 of a segment beyond each end give the first and last segments a
            // neighbour to bend toward.
            Vector3 startAdditionalPosition = positions[0] - 0.3f * (positions[1] - positions[0]);
            Vector3 backAdditionalPosition = positions[positions.Count - 1] + 0.3f *
            (positions[positions.Count - 1] - positions[positions.Count - 2]);

            List<Vector3> positionList = new List<Vector3>(positions);

            positionList.Insert(0, startAdditionalPosition);
            positionList.Add(backAdditionalPosition);

            int uIndex = 10;
            float uIndexNorm = 1.0f / uIndex;
            List<Vector3> finalPositions = new List<Vector3>();

            // Each original segment is sampled 10 times, at u = 0 to 0.9, so n waypoints give 10(n
            // - 1) points and the last waypoint itself is left out.
            for (int i = 2; i < positionList.Count - 1; i++)
            {
                Vector3 P0 = positionList[i - 2];
                Vector3 P1 = positionList[i - 1];
                Vector3 P2 = positionList[i];
                Vector3 P3 = positionList[i + 1];

                for (int currentU = 0; currentU < uIndex; currentU++)
                {
                    float sampleT = currentU * uIndexNorm;
                    Vector4 blendingMatrix = GetBlendingMatrixAtU(sampleT);

                    Vector3 point =
                        blendingMatrix.x * P0 +
                        blendingMatrix.y * P1 +
                        blendingMatrix.z * P2 +
                        blendingMatrix.w * P3;

                    finalPositions.Add(point);
                }
            }

            return finalPositions.ToArray();
        }

        /// <summary>
        /// The weights for P0 to P3 sum to 1 for every u; u = 0 gives (0, 1, 0, 0) and u = 1 gives
        /// (0, 0, 1, 0), so each segment runs from P1 to P2.
        /// </summary>
        private static Vector4 GetBlendingMatrixAtU(float u)
        {
            return new Vector4(-tau * u + 2.0f * tau * Mathf.Pow(u, 2) - tau * Mathf.Pow(u, 3),
                1.0f + (tau - 3.0f) * Mathf.Pow(u, 2) + (2.0f - tau) * Mathf.Pow(u, 3),
                tau * u + (3.0f - 2.0f * tau) * Mathf.Pow(u, 2) + (tau - 2.0f) * Mathf.Pow(u, 3),
                -tau * Mathf.Pow(u, 2) + tau * Mathf.Pow(u, 3));
        }
    }
}
