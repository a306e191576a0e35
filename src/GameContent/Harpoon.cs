/*
 * Spear fired from a HarpoonGun and tied to the gun by a verlet rope. In flight it is kept within
 * rope.maxLength of the gun muzzle; a collision faster than minAttachVelocity sticks it to the hit
 * object and fixes the rope length at the current distance. While attached, FixedUpdate pulls the
 * gun and the hit body toward each other whenever the predicted distance exceeds length, which
 * HarpoonGun changes to reel in or out. Positions are kept relative to the floating world origin;
 * the rope is simulated in FixedUpdate and drawn in LateUpdate.
 */
using Pigeon;
using TMPro;
using UnityEngine;

public class Harpoon : MonoBehaviour, IInteractable, IInteractInfo, IRope {
    public HarpoonGun harpoonGun;
    public TextMeshProUGUI keybindText;
    public TextMeshProUGUI attachedText;
    public TextMeshProUGUI distanceText;
    
    public Transform gun;
    public Rigidbody rigidbody;
    public Collider collider;
    public VertletRope rope;

    /// <summary>
    /// Muzzle point in the gun's local space, where the rope starts.
    /// </summary>
    public static Vector3 gunSpearPosition = new Vector3(0, 0.081f, 0.49f);
    /// <summary>
    /// Back of the spear in its own local space, where the rope ends.
    /// </summary>
    private static Vector3 spearBackPosition = new Vector3(0f, 0f, -1.62f);
    [HideInInspector] public float length;
    [Space(20)]
    public float minAttachVelocity = 16;
    public float addedLengthOnAttach = 0;
    [HideInInspector] public bool attached;
    [HideInInspector] public bool attachedToRigidbody;
    [HideInInspector] public Rigidbody attachedRigidbody;
    private Extractable attachedExtractable;
    
    /// <summary>
    /// Positions relative to the floating world origin; force calls add the origin back to get
    /// world positions.
    /// </summary>
    public Vector3 StartPosition {
        get {
            return
                gun.TransformPoint(gunSpearPosition) -
                FloatingWorldOrigin.origin.position;
        }
    }
    public Vector3 EndPosition {
        get {
            return transform.TransformPoint(spearBackPosition) - FloatingWorldOrigin.origin.position;
        }
    }

    public VertletRope GetRope() {
        return rope;
    }

    public void ResetupRope() {
        rope.Setup();
    }

    private void Awake() {
        rope.Setup();
        SetAwake(false);
    }

    /// <summary>
    /// Waking shows the rope at full segment length and enables the component so its update loops
    /// run; sleeping hides the rope and disables it.
    /// </summary>
    public void SetAwake(bool awake) {
        if (awake) {
            rope.lineRenderer.enabled = true;
            rope.SetSegmentLength(rope.maxLength);
            attachedRigidbody = rigidbody;
            enabled = true;
        }
        else {
            rope.lineRenderer.enabled = false;
            enabled = false;
        }
    }

    private void OnCollisionEnter(Collision collision) {
        if (!attached) {
            // Sticks only above minAttachVelocity of relative speed, and never to layer 8 or to
            // the gun's own rigidbody.
            if (collision.relativeVelocity.magnitude > minAttachVelocity) {
                if (collision.gameObject.layer == 8)
                    return;
                if (collision.rigidbody == harpoonGun.GetRigidbody())
                    return;
                attached = true;
                // The spear becomes a kinematic trigger parented to the hit body, or to the hit
                // collider's transform when there is no rigidbody, so it moves with it.
                rigidbody.isKinematic = true;
                collider.isTrigger = true;
                attachedRigidbody = collision.rigidbody;
                transform.SetParent(attachedRigidbody
                    ? collision.rigidbody.transform
                    : collision.transform);

                attachedExtractable = collision.gameObject.GetComponent<Extractable>();
                // Subscribing makes an extracted target detach the spear before it is destroyed;
                // Detach unsubscribes.
                if (attachedExtractable)
                    attachedExtractable.OnDestroyed += Detach;

                rope.startPosition = StartPosition;
                rope.endPosition = EndPosition;
                // Rope length starts at the current muzzle-to-spear distance plus
                // addedLengthOnAttach, and the end segments' old positions are set to the
                // endpoints.
                length = Vector3.Distance(StartPosition, EndPosition) + addedLengthOnAttach;
                rope.SetSegmentLength(length);
                rope.ropeSegments[0].posOld = rope.startPosition;
                rope.ropeSegments[rope.segments - 1].posOld = rope.endPosition;
                
                attachedText.text = "Hook Attached";
                keybindText.text = "Detach\n" + (harpoonGun.retracting
                    ? "Retract\nSwitch to Loosening"
                    : "Loosen\nSwitch to Retracting");
                // Records that a real rigidbody was hit so CheckForRigidbodyChange can tell when
                // it later disappears.
                if (attachedRigidbody)
                    attachedToRigidbody = true;
            }
        }
    }

    public void Detach() {
        if (attachedExtractable)
            attachedExtractable.OnDestroyed -= Detach;
        attached = false;
        attachedToRigidbody = false;
        attachedRigidbody = null;
        transform.SetParent(FloatingWorldOrigin.origin);
        collider.isTrigger = false;
        rigidbody.isKinematic = false;
        attachedText.text = "Hook Detached";
        keybindText.text =
            "Fire\n" + (harpoonGun.retracting ? "Retract\nSwitch to Loosening" : "Loosen\nSwitch to Retracting");
    }

    private void LateUpdate() {
        // Fraction of a physics step elapsed since the last FixedUpdate; with fixedDeltaTime 0.02
        // and 0.01 s elapsed it is 0.5, moving the drawn ends halfway to the current positions.
        float interp = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
        rope.startPosition = Vector3.Lerp(rope.startPosition, StartPosition, interp);
        rope.endPosition = Vector3.Lerp(rope.endPosition, EndPosition, interp);
        rope.DrawRope();
    }

    private void FixedUpdate() {
        if (attached) {
            CheckForRigidbodyChange();
            Rigidbody harpoonRigidbody = harpoonGun.GetRigidbody();
            // Predicts the muzzle one step ahead from the gun's velocity; if that would stretch
            // past length, counter is the velocity change putting it back on the length sphere
            // around the spear. Spear at origin, muzzle at 11 on x moving 1 per step, length 10:
            // predicted 12, counter (-2, 0, 0) / fixedDeltaTime.
            Vector3 movement = harpoonRigidbody.velocity * Time.fixedDeltaTime;
            Vector3 startPos = StartPosition;
            Vector3 endPos = EndPosition;
            Vector3 newStartPos = startPos + movement;
            float dist = Vector3.Distance(newStartPos, endPos);
            if (dist > length) {
                Vector3 counter = ((newStartPos - endPos).normalized * length + endPos - startPos - movement) / Time.fixedDeltaTime;
                // Scaled by the attached body's mass, or 100 without one; a movable attached body
                // gets the opposite pull scaled by the gun's mass.
                harpoonRigidbody.AddForceAtPosition((attachedRigidbody ? attachedRigidbody.mass : 100f) * counter, FloatingWorldOrigin.origin.position + StartPosition);
                if (attachedRigidbody) {
                    if (!attachedRigidbody.isKinematic) {
                        attachedRigidbody.AddForceAtPosition(-harpoonRigidbody.mass * counter, FloatingWorldOrigin.origin.position + EndPosition);    
                    }
                    else if (attachedExtractable) {
                        if (attachedExtractable.enabled) {
                            attachedExtractable.AddForce(harpoonRigidbody.mass);
                        }
                        else {
                            attachedRigidbody = attachedExtractable.rigidbody;
                        }
                    }
                }
            }
            
            distanceText.text = "Distance: " + Mathf.RoundToInt(dist) + "m";
        }
        else {
            // In flight the same constraint holds the spear within rope.maxLength of the muzzle,
            // pushing spear and gun with opposite forces.
            Vector3 movement = rigidbody.velocity * Time.fixedDeltaTime;
            Vector3 startPos = StartPosition;
            Vector3 endPos = EndPosition;
            Vector3 newEndPos = endPos + movement;
            float dist = (newEndPos - startPos).magnitude;
            if (dist > rope.maxLength) {
                Vector3 counter = ((((newEndPos - startPos).normalized * rope.maxLength + startPos - endPos) - movement) / Time.fixedDeltaTime);
                rigidbody.AddForceAtPosition(rigidbody.mass * counter,
                    FloatingWorldOrigin.origin.position + EndPosition);
                harpoonGun.GetRigidbody().AddForceAtPosition(-harpoonGun.GetRigidbody().mass * counter,
                    FloatingWorldOrigin.origin.position + StartPosition);
            }
            
            distanceText.text = "Distance: " + Mathf.RoundToInt(dist) + "m";
        }
        
        rope.startPosition = StartPosition;
        rope.endPosition = EndPosition;
        rope.Simulate();
    }

    /// <summary>
    /// When the attached body is gone, the spear switches to an AirshipGroup among its parents, or
    /// detaches if none is found.
    /// </summary>
    private void CheckForRigidbodyChange() {
        if (attachedToRigidbody && !attachedRigidbody) {
            var airgroup = rigidbody.GetComponentInParent<AirshipGroup>();
            if (airgroup) {
                attachedRigidbody = airgroup.rigidbody;
                transform.SetParent(airgroup.transform);
            }
            else {
                Detach();
            }
        }
    }

    public void Interact(PlayerInteract playerInteract) {
        if (attached)
            Detach();
    }

    public string GetTitleText() {
        return "Harpoon";
    }

    /// <summary>
    /// Strings and line count returned by the info getters below.
    /// </summary>
    [Space(20)]
    public string leftText;
    [Space(20)]
    public string rightText;
    public int textLines;

    public string GetTextLeft() {
        return leftText;
    }

    public string GetTextRight() {
        return rightText;
    }

    public int GetTextLines() {
        return textLines;
    }
}
