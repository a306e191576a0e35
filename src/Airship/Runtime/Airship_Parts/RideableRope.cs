/*
 * Lets a player grab a VertletRope and slide along it. Initialize adds one box collider per gap
 * between segments, and Update refits those colliders each frame to the current segment positions.
 * Beginning interaction requests a raycast; on a hit the player attaches at the nearest segment,
 * input handlers are subscribed and an interaction lock is taken, and ending the interaction
 * releases them. While attached, movement input picks a direction along the rope and Update eases
 * speed and advances a position between two segment indices. FixedUpdate then pulls the player
 * back to within rideDistance of that point.
 */
using UnityEngine;

public class RideableRope : MonoBehaviour, IInspectable, IInteractInfo
{
    private const float lengthMultiplier = 1.8f;
    [HideInInspector] public VertletRope rope;
    [HideInInspector] public BoxCollider[] colliders;
    [HideInInspector] public bool attached;
    public Transform transform;
    public float width = 0.25f;
    public bool isTrigger = true;

    public float rideDistance;
    private PlayerInteract playerInteract;
    public float moveSpeed;
    public float moveSpeedAcceleration;
    private float speed;
    private int segmentCurrent;
    private int segmentNext;
    private float segmentInterpolant;
    private int direction;

    [Space(20)]
    public string titleText;
    public string leftText;
    public string rightText;
    public int textLines;

    public void Initialize(VertletRope rope)
    {
        this.rope = rope;
        // One collider for each pair of neighboring segments, so a rope of 10 segments gets 9.
        colliders = new BoxCollider[rope.segments - 1];
        for (int i = 0; i < colliders.Length; i++)
        {
            colliders[i] = gameObject.AddComponent<BoxCollider>();
            colliders[i].isTrigger = isTrigger;
        }
    }

    private void FixedUpdate()
    {
        if (attached)
        {
            // If the player's predicted next position would be farther than rideDistance from the
            // ride point, an impulse of mass times correction over fixedDeltaTime moves it back to
            // exactly that distance.
            Vector3 targetPositionAdjust = playerInteract.playerMovement.Rigidbody.velocity * Time.fixedDeltaTime;
            Vector3 localPoint = playerInteract.playerMovement.transform.localPosition;
            Vector3 localTargetPoint = localPoint + targetPositionAdjust;
            // The ride point is a linear blend between the current and next segment by
            // segmentInterpolant.
            Vector3 ropePoint = Vector3.Lerp(rope.ropeSegments[segmentCurrent].posNow, rope.ropeSegments[segmentNext].posNow, segmentInterpolant);
            if (Vector3.Distance(localTargetPoint, ropePoint) > rideDistance)
            {
                Vector3 targetPositionAdjustments = (localTargetPoint - ropePoint).normalized * rideDistance + ropePoint - localPoint - targetPositionAdjust;
                Vector3 addedForce = playerInteract.playerMovement.Rigidbody.mass * (targetPositionAdjustments / Time.fixedDeltaTime);

                playerInteract.playerMovement.Rigidbody.AddForce(addedForce, ForceMode.Impulse);
            }
        }
    }

    private void Update()
    {
        if (attached)
        {
            if (playerInteract.input.Movement.y != 0 || playerInteract.input.Movement.x != 0)
            {
                // Speed eases toward moveSpeed while any movement input is held, and toward zero
                // otherwise or when the player is not attached.
                speed = Mathf.Lerp(speed, moveSpeed, moveSpeedAcceleration * Time.deltaTime);
            }
            else
            {
                speed = Mathf.Lerp(speed, 0, moveSpeedAcceleration * Time.deltaTime);
            }
        }
        else
        {
            speed = Mathf.Lerp(speed, 0, moveSpeedAcceleration * Time.deltaTime);
        }

        // direction stays 0 after grabbing until SetDirection sees input along the rope.
        if (direction != 0)
        {
            MoveAlongRope();
        }

        // The object faces along the rope from start to end, so each box's local z is the rope
        // axis and its length goes in size.z.
        transform.rotation = Quaternion.LookRotation(rope.endPosition - rope.startPosition);

        for (int i = 0; i < colliders.Length; i++)
        {
            // Each box is centered at the midpoint of its two segments, moved to world space by
            // adding the floating origin, then into this transform's space.
            colliders[i].center = transform.InverseTransformPoint((FloatingWorldOrigin.origin.position + rope.ropeSegments[i].posNow + FloatingWorldOrigin.origin.position + rope.ropeSegments[i + 1].posNow) * 0.5f);
            float distance = Vector3.Distance(rope.ropeSegments[i + 1].posNow, rope.ropeSegments[i].posNow);
            if (distance < 0)
            {
                distance = -distance;
            }
            colliders[i].size = new Vector3(width, width, distance);
        }
    }

    public void MoveAlongRope()
    {
        // No movement happens when the segment one step in the current direction would fall
        // outside 0 to segments-1.
        int segmentMove = segmentCurrent + direction;
        if (segmentMove < 0 || segmentMove >= rope.segments)
        {
            return;
        }
        // The step is speed times deltaTime over the segment length, negative unless the move is
        // toward segmentNext; a length of 0.5, speed 2 and deltaTime 0.02 add 0.08.
        segmentInterpolant += 1 / (segmentMove == segmentNext ? rope.SegmentLength : -rope.SegmentLength) * speed * Time.deltaTime;

        // Crossing 1 moves both indices one segment in the current direction; at the far end they
        // pin to the last two segments with an interpolant of 1.
        if (segmentInterpolant > 1)
        {
            segmentInterpolant -= 1;
            segmentCurrent = segmentMove;
            segmentNext = segmentMove + direction;
            if (segmentNext >= rope.segments)
            {
                segmentNext = rope.segments - 1;
                segmentCurrent = segmentNext - 1;
                segmentInterpolant = 1;
            }
        }
        else if (segmentInterpolant < 0)
        {
            // Crossing 0 moves both indices back by one; at the start they pin to segments 0 and 1
            // with an interpolant of 0.
            segmentInterpolant += 1;
            segmentNext = segmentCurrent;
            segmentCurrent -= 1;
            if (segmentCurrent < 0)
            {
                segmentCurrent = 0;
                segmentNext = 1;
                segmentInterpolant = 0;
            }
        }
    }

    private void SetDirection()
    {
        // The dot of the camera-relative input with the rope's start-to-end direction, rounded
        // away from zero, gives +1 or -1; no input, or input exactly across the rope, gives 0 and
        // keeps the previous direction.
        float dot = Vector3.Dot((playerInteract.playerLook.transform.forward * playerInteract.input.Movement.y + playerInteract.playerLook.transform.right * playerInteract.input.Movement.x).normalized, (rope.endPosition - rope.startPosition).normalized);
        int angle = dot > 0 ? Mathf.CeilToInt(dot) : Mathf.FloorToInt(dot);
        if (angle != 0)
        {
            direction = angle;
        }
    }

    public int ClosestSegment(Vector3 position)
    {
        // A linear scan for the segment whose current position is nearest; on a tie the lower
        // index is kept.
        int closest = 0;
        float distance = Vector3.Distance(rope.ropeSegments[0].posNow, position);
        for (int i = 0; i < rope.segments; i++)
        {
            float newDistance = Vector3.Distance(rope.ropeSegments[i].posNow, position);
            if (newDistance < distance)
            {
                distance = newDistance;
                closest = i;
            }
        }
        return closest;
    }

    public void JumpOffRope()
    {
        playerInteract.playerMovement.Rigidbody.AddForce(Vector3.up * playerInteract.playerMovement.jumpSpeed, ForceMode.Impulse);
        // After the upward jump impulse, the inspect target is cleared and the player is detached.
        playerInteract.currentInspectable = null;
        EndInteract(playerInteract);
    }

    public void BeginInteract(PlayerInteract playerInteract)
    {
        this.playerInteract = playerInteract;
        // Attachment waits for the raycast result, which is delivered to StartGrapple.
        playerInteract.RequestRaycast(StartGrapple);
    }

    public void EndInteract(PlayerInteract playerInteract)
    {
        attached = false;
        // Reverses the lock and the two subscriptions made in StartGrapple.
        playerInteract.InteractionLockRequests -= 1;
        playerInteract.input.JumpPressed -= JumpOffRope;
        playerInteract.input.OnMovementChanged -= SetDirection;
    }

    public void TryEndInteract()
    {
        // Same release as EndInteract, but only after some player has interacted.
        if (playerInteract)
        {
            attached = false;
            playerInteract.InteractionLockRequests -= 1;
            playerInteract.input.JumpPressed -= JumpOffRope;
            playerInteract.input.OnMovementChanged -= SetDirection;
        }
    }

    public void StartGrapple(bool successful, RaycastHit hit)
    {
        if (successful)
        {
            // Any active grapple ends first; direction and speed are reset so the player stays put
            // until input arrives.
            playerInteract.grapple.EndGrapple();
            direction = 0;
            speed = 0;
            segmentCurrent = ClosestSegment(hit.point - FloatingWorldOrigin.origin.position);
            segmentNext = segmentCurrent + 1;
            // On the last segment, the pair becomes the last and second-to-last segments.
            if (segmentNext >= rope.segments)
            {
                segmentNext = segmentCurrent - 1;
            }

            attached = true;
            playerInteract.InteractionLockRequests += 1;
            playerInteract.input.JumpPressed += JumpOffRope;
            playerInteract.input.OnMovementChanged += SetDirection;
            // The player is snapped to the blended point of the chosen segment pair.
            playerInteract.transform.localPosition = Vector3.Lerp(rope.ropeSegments[segmentCurrent].posNow, rope.ropeSegments[segmentNext].posNow, segmentInterpolant);
        }
        else
        {
            // A missed raycast drops the inspect target.
            playerInteract.currentInspectable = null;
        }
    }

    public string GetTitleText()
    {
        return titleText;
    }

    public string GetTextLeft()
    {
        return leftText;
    }

    public string GetTextRight()
    {
        return rightText;
    }

    public int GetTextLines()
    {
        return textLines;
    }
}
