/*
 * Moves a Rigidbody platform back and forth while spinning it about the world up axis every
 * physics step; a coroutine ramps velocity along moveCurve toward ±targetVelocity.
 */
using System.Collections;
using UnityEngine;

public class MovingPlatform : MonoBehaviour
{
    public float moveSpeed;

    public Vector3 targetVelocity;

    public AnimationCurve moveCurve;

    public float angularVelocity;

    private Rigidbody rb;

    private void Start()
    {
        rb = GetComponent<Rigidbody>();
        StartCoroutine(Move(1));
    }

    private void FixedUpdate()
    {
        rb.angularVelocity = Vector3.up * angularVelocity;
    }

    private IEnumerator Move(int direction)
    {
        float moveTime = 0;

        // Each leg lasts 1/moveSpeed seconds (0.5 gives 2) before a new coroutine runs the
        // opposite direction.
        while (moveTime < 1)
        {
            moveTime += Time.deltaTime * moveSpeed;

            rb.velocity = Vector3.LerpUnclamped(Vector3.zero, targetVelocity * direction, moveCurve.Evaluate(moveTime));

            yield return null;
        }

        StartCoroutine(Move(direction == 1 ? -1 : 1));
    }
}
