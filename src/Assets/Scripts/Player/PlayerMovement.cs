/*
 * Moves a Rigidbody player and lets it ride on moving bodies. Each FixedUpdate runs GroundCheck,
 * then GetConnectedRigidbodyVelocity, then GetMoveDirection. The later two read Grounded and
 * LastConnectedRigidbody from the first, so the order matters. Update turns the body toward
 * targetRotation, which PlayerLook writes, plus the spin of the body underneath. Input comes from
 * InputManager, with JumpPressed wired to Jump, and is ignored while PlayerInteract holds
 * interaction locks.
 */
using System.Linq;
using UnityEngine;

public class PlayerMovement : MonoBehaviour
{
    /// <summary>
    /// Half-extents of the box swept downward for ground detection; 0.1 makes a 0.2-unit cube.
    /// </summary>
    private static Vector3 groundCheckExtents = new Vector3(0.1f, 0.1f, 0.1f);
    
    private InputManager inputManager;
    private PlayerInteract playerInteract;
    [HideInInspector] public new Transform transform;
    
    private float speed;

    [HideInInspector] public bool sprinting;

    [HideInInspector] public float x;

    [HideInInspector] public float y;
    
    [SerializeField] private float walkSpeed = 135;
    [SerializeField] private float sprintSpeed = 300;
    public float jumpSpeed = 7;

    public float additionalGravity = 0.3f;
    
    [SerializeField] private float stopSlideSpeed = 2;
    
    [Space(20)] [SerializeField] private float walkAcceleration = 6f;
    [SerializeField] private float airAcceleration = 0.8f;
    public Rigidbody Rigidbody { get; private set; }
    
    [Space(20)] [SerializeField] private float touchedRigidbodyGroundSpeedDecay = 0.98f;
    [SerializeField] private float touchedRigidbodyAirSpeedDecay;
    
    [Space(20)] [SerializeField] private float rotateSpeed = 5;
    
    [Space(20)] [SerializeField] private LayerMask groundMask;
    public bool Grounded { get; private set; }
    private float halfHeight;
    
    [HideInInspector] public float targetRotation;
    [SerializeField] private float slowWalkAngleDeltaThreshold = 25f;
    [SerializeField] private float walkSpeedWhileRotating = 0.5f;
    
    [HideInInspector]
    public Vector3 velocityFromConnectedRigidbody;
    public Rigidbody LastConnectedRigidbody { get; private set; }
    private RigidbodyInterpolation connectedRigidbodyInterpolationMode;
    
    [Space(20)] public bool disableMovementOnGrapple;
    public float grapplingMoveSpeed;
    public float grapplingGravity;

    public Vector3 prevMoveDirection;

    public float maxGroundVelocityChange;
    public float maxAirVelocityChange;
    


    private void Awake()
    {
        transform = gameObject.transform;
        inputManager = GetComponent<InputManager>();
        playerInteract = GetComponent<PlayerInteract>();
        Rigidbody = GetComponent<Rigidbody>();
        inputManager.JumpPressed += Jump;
        // halfHeight is also the ground-cast length, measured from transform.position.
        halfHeight = GetComponent<Collider>().bounds.extents.y + 0.01f; // +0.01 - slight offset to not start inside the ground
    }

    void Update()
    {
        // Rotate with velocity
        var angularVelocityAngleY = LastConnectedRigidbody == null ? 0 : LastConnectedRigidbody.angularVelocity.y * Mathf.Rad2Deg * Time.deltaTime;

        // LerpAngle takes the short way round, so turning from 10° to a target of 350° passes
        // through 0. At rotateSpeed 5 and 0.016 s, 8% of the gap closes, and then this frame's
        // platform yaw is added.
        Rigidbody.MoveRotation(
            Quaternion.Euler(0, Mathf.LerpAngle(transform.localEulerAngles.y, targetRotation, rotateSpeed * Time.deltaTime) + angularVelocityAngleY, 0)
            ); 
    }

    void FixedUpdate()
    {
        GroundCheck();
        GetConnectedRigidbodyVelocity();
        GetMoveDirection();
    }
    
    /// <summary>
    /// Returns the torque that would reach desiredRotation within one fixed step. The angle-axis
    /// difference gives the needed angular velocity (90° at 0.02 s is 1.571/0.02 ≈ 78.5 rad/s), and
    /// the current angular velocity is subtracted. The result is scaled by the inertia tensor in
    /// its principal frame and returned in world space.
    /// </summary>
    public Vector3 ComputeTorque(Quaternion desiredRotation)
    {
        Quaternion q = desiredRotation * Quaternion.Inverse(transform.rotation);
        q.ToAngleAxis(out float angle, out Vector3 axis);
        axis.Normalize();
        Vector3 torqueTmp = axis * angle * Mathf.Deg2Rad / Time.fixedDeltaTime;
        torqueTmp -= Rigidbody.angularVelocity;
        Vector3 torque;
        Vector3 tmp = transform.InverseTransformDirection(torqueTmp);
        tmp = Rigidbody.inertiaTensorRotation * tmp;
        tmp.Scale(Rigidbody.inertiaTensor);
        torque = Quaternion.Inverse(Rigidbody.inertiaTensorRotation) * tmp;
        return transform.TransformDirection(torque);
    }
    
    void GroundCheck()
    {
        // Casts down from the body's position by halfHeight; colliders without a rigidbody give a
        // null hit.rigidbody, which clears LastConnectedRigidbody.
        if (Physics.BoxCast(transform.position, groundCheckExtents, Vector3.down, out var hit, Quaternion.identity,
                halfHeight, groundMask))
        {
            Grounded = true;
            //Add any rigidbody to the player stops it from using velocity changes,
            //gets changed back when the player stops touching it
            if (hit.rigidbody != LastConnectedRigidbody)
            {
                // The previous body gets back the interpolation mode it had before the player
                // stood on it; bodies with an AirshipGroup are neither changed nor restored.
                if (LastConnectedRigidbody
                    && !LastConnectedRigidbody.GetComponent<AirshipGroup>())
                {
                    LastConnectedRigidbody.interpolation = connectedRigidbodyInterpolationMode;
                }

                LastConnectedRigidbody = hit.rigidbody;
                if (LastConnectedRigidbody &&
                    !LastConnectedRigidbody.GetComponent<AirshipGroup>())
                {
                    // Only one saved mode exists, belonging to the current body.
                    connectedRigidbodyInterpolationMode = LastConnectedRigidbody.interpolation;
                    LastConnectedRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                }
            }
        }
        else
        {
            // LastConnectedRigidbody is kept while airborne, so platform velocity and spin still
            // apply after jumping off.
            Grounded = false;
        }
    }

    void GetConnectedRigidbodyVelocity()
    {
        // We get the velocity of the last rigidbody object touched so that we can
        // adjust our velocity (and more importantly keep our momentum when jumping)
        if (LastConnectedRigidbody == null)
        {
            // With no body underneath, the carried velocity fades by 0.98 × (1 − 0.02) ≈ 0.96 per
            // step at the defaults.
            velocityFromConnectedRigidbody *=  touchedRigidbodyGroundSpeedDecay * (1 - Time.fixedDeltaTime);
            return;
        }
               
        if (Grounded)
        {
            // Platform linear velocity plus the tangential velocity of its spin at the player,
            // with vertical motion dropped.
            velocityFromConnectedRigidbody = LastConnectedRigidbody.velocity + LinearVelocityFromTouchedBodyAngularVelocity();
            velocityFromConnectedRigidbody.y = 0f;
        }
        else
        {
            //no y velocity while in the air
            velocityFromConnectedRigidbody.y *= 0.5f * Time.fixedDeltaTime;
        }
    }
    
    /// <summary>
    /// Tangential velocity ω × r of the spinning body at the player; ω = (0,1,0) rad/s and r =
    /// (2,0,0) give (0,0,−2). Callers must check LastConnectedRigidbody for null first.
    /// </summary>
    public Vector3 LinearVelocityFromTouchedBodyAngularVelocity()
    {
        return Vector3.Cross(LastConnectedRigidbody.angularVelocity,
            transform.position - LastConnectedRigidbody.worldCenterOfMass);
    }

    void GetMoveDirection()
    {
        // While interaction locks exist, input reads as zero; on the ground, the braking below
        // still runs.
        if (playerInteract.InteractionLockRequests == 0)
        {
            y = inputManager.Movement.y;
            x = inputManager.Movement.x;
            sprinting = inputManager.Sprint;
        }
        else
        {
            y = 0;
            x = 0;
            sprinting = false;
        }

        // In the air with no input, no force is applied and momentum carries the player; on the
        // ground, zero input brakes toward the platform's velocity.
        if (!Grounded && !Moving) return;

        var lastConnectedRigidbodyVelocity = LastConnectedRigidbody ? LastConnectedRigidbody.velocity : Vector3.zero;
        speed = sprinting? sprintSpeed: walkSpeed;
        // Velocity relative to the body underneath, so standing still on a moving platform needs
        // no correction.
        Vector3 velocity = Rigidbody.velocity - lastConnectedRigidbodyVelocity;
        
        // Velocity change needed to reach full speed in the input direction; forward at walkSpeed
        // 135 from rest asks for 135, which the clamp below cuts to the per-step limit.
        Vector3 movement =  (transform.forward * y + transform.right * x) * speed - velocity; ;
        
        var speedChange = Grounded ? maxGroundVelocityChange : maxAirVelocityChange;
        // The clamp is per world axis, so a diagonal change can reach √2 times the limit; vertical
        // velocity is left to gravity and jumping.
        movement.x = Mathf.Clamp(movement.x, -speedChange, speedChange);
        movement.z = Mathf.Clamp(movement.z, -speedChange, speedChange);
        movement.y = 0;
        
        // VelocityChange ignores mass and applies the whole change in this step.
        Rigidbody.AddForce(movement,  ForceMode.VelocityChange);
    }

    void Jump()
    {
        if (Grounded && playerInteract.InteractionLockRequests == 0)
        {
            // An impulse is divided by mass, so the upward velocity gain is jumpSpeed / mass.
            Rigidbody.AddForce(Vector3.up * jumpSpeed, ForceMode.Impulse);
        }
    }

    public bool Moving => y != 0 || x != 0;
}
