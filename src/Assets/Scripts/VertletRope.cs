/*
 * Simulates a rope as a chain of points. Each step moves the points by Verlet integration, then
 * pulls them back to equal spacing, with the first and last points fixed to startPosition and
 * endPosition. Setup lays the points on a straight line and must run before Simulate or DrawRope.
 * Simulate advances one fixed step, and DrawRope hands the points to the LineRenderer.
 */
using System;
using UnityEngine;

// A Verlet rope pinned at both ends; positions are relative to the world origin.
[Serializable]
public class VertletRope
{
    public struct RopeSegment
    {
        public Vector3 posNow;
        public Vector3 posOld;

        public RopeSegment(Vector3 position)
        {
            posNow = position;
            posOld = position;
        }
    }

    /// <summary>
    /// Passes of the spacing correction per step; more passes make the rope less stretchy.
    /// </summary>
    private const int constraintIterations = 40;
    /// <summary>
    /// Each step keeps 99% of a point's implied velocity.
    /// </summary>
    private const float damping = 0.99f;
    private static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);

    public LineRenderer lineRenderer;
    public int segments = 20;
    public float maxLength = 10f;
    [HideInInspector] public Vector3 startPosition;
    [HideInInspector] public Vector3 endPosition;
    [NonSerialized] public RopeSegment[] ropeSegments;

    [NonSerialized] private int baseSegments;
    [NonSerialized] private Vector3[] drawPositions;

    public float SegmentLength { get; private set; }

    public void Setup()
    {
        Setup(maxLength);
    }

    public void Setup(float length)
    {
        // The first Setup records the configured count, so later calls scale from it instead of
        // compounding. 20 at quality 0.5 gives 10 points every time, and never fewer than 2.
        if (baseSegments == 0)
            baseSegments = segments;
        segments = Mathf.Max(2, Mathf.RoundToInt(baseSegments * OptionsMenu.ropeSimulationQuality));

        ropeSegments = new RopeSegment[segments];
        for (int i = 0; i < segments; i++)
            ropeSegments[i] = new RopeSegment(Vector3.Lerp(startPosition, endPosition, i / (segments - 1f)));
        drawPositions = new Vector3[segments];
        SetSegmentLength(length);
    }

    public void SetSegmentLength(float length)
    {
        // Rest spacing between neighbours: 10 over 20 points gives 10 / 19, about 0.53.
        SegmentLength = length / (segments - 1);
    }

    public void Simulate()
    {
        float dt = Time.fixedDeltaTime;
        for (int i = 0; i < segments; i++)
        {
            // Velocity comes from the last two positions; gravity adds acceleration times dt
            // squared each step.
            Vector3 velocity = ropeSegments[i].posNow - ropeSegments[i].posOld;
            ropeSegments[i].posOld = ropeSegments[i].posNow;
            ropeSegments[i].posNow += velocity * damping + gravity * (dt * dt);
        }

        int last = segments - 1;
        for (int iteration = 0; iteration < constraintIterations; iteration++)
        {
            ropeSegments[0].posNow = startPosition;
            ropeSegments[last].posNow = endPosition;
            for (int i = 0; i < last; i++)
            {
                Vector3 delta = ropeSegments[i + 1].posNow - ropeSegments[i].posNow;
                float distance = delta.magnitude;
                // Coincident points give no direction and would divide by zero, so they are
                // skipped this pass.
                if (distance < 1e-6f)
                    continue;
                Vector3 change = delta * ((distance - SegmentLength) / distance);
                // A pinned end takes none of the correction, and its neighbour takes all of it;
                // with only two points both are pinned and nothing moves.
                bool firstPinned = i == 0;
                bool secondPinned = i + 1 == last;
                if (firstPinned && secondPinned)
                    continue;
                if (firstPinned)
                    ropeSegments[i + 1].posNow -= change;
                else if (secondPinned)
                    ropeSegments[i].posNow += change;
                else
                {
                    ropeSegments[i].posNow += change * 0.5f;
                    ropeSegments[i + 1].posNow -= change * 0.5f;
                }
            }
        }
        // Pinned again after the last pass so the ends sit exactly on their targets.
        ropeSegments[0].posNow = startPosition;
        ropeSegments[last].posNow = endPosition;
    }

    public void DrawRope()
    {
        if (!lineRenderer || ropeSegments == null)
            return;

        Vector3 origin = FloatingWorldOrigin.origin.position;
        for (int i = 0; i < segments; i++)
            drawPositions[i] = origin + ropeSegments[i].posNow;
        // The ends are drawn at the pins directly.
        drawPositions[0] = origin + startPosition;
        drawPositions[segments - 1] = origin + endPosition;
        lineRenderer.positionCount = segments;
        lineRenderer.SetPositions(drawPositions);
    }
}
