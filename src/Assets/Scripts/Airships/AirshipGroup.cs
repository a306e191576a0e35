/*
 * Turns a set of parts into one physics body. Every part added becomes a child sharing the group's
 * rigidbody, and the body's mass is the sum of the parts' masses. CreateGroup starts a group at a
 * lone part's pose and carries over its motion before AddPart folds the part in.
 */
using System.Collections.Generic;
using UnityEngine;

// A built airship: its parts are children of this transform and share its one rigidbody.
public class AirshipGroup : MonoBehaviour
{
    public Rigidbody rigidbody;
    public List<IAirshipPart> parts = new List<IAirshipPart>();
    public bool allowPlacing = true;
    public bool neverUseGravity;

    public Transform airshipTransform => transform;

    private void Awake()
    {
        // An assigned or existing rigidbody is reused; only when neither exists is one added.
        if (!rigidbody && !TryGetComponent(out rigidbody))
            rigidbody = gameObject.AddComponent<Rigidbody>();
        rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
        if (neverUseGravity)
            rigidbody.useGravity = false;
    }

    public void AddPart(IAirshipPart part)
    {
        if (!parts.Contains(part))
            parts.Add(part);
        part.AirshipGroup = this;

        Transform partTransform = part.transform;
        // Reparents only when the nearest AirshipGroup above the part is not this one, so a part
        // already nested deeper inside the group keeps its parent.
        if (partTransform.GetComponentInParent<AirshipGroup>() != this)
            partTransform.SetParent(transform);
        if (partTransform.TryGetComponent(out Rigidbody own) && own != rigidbody)
        {
            // Destroy only takes effect at the end of the frame; making the old body kinematic
            // keeps it from moving the part until then.
            own.isKinematic = true;
            Destroy(own);
        }

        part.Rigidbody = rigidbody;
        UpdateMass();
        part.OnRigidbodyChanged?.Invoke(rigidbody);
    }

    public void RemovePart(IAirshipPart part)
    {
        parts.Remove(part);
        UpdateMass();
    }

    private void UpdateMass()
    {
        float mass = 0f;
        for (int i = 0; i < parts.Count; i++)
            mass += parts[i].GetMass();
        // An empty group or massless parts give 0, which leaves the previous mass in place, since
        // a rigidbody's mass must be positive.
        if (mass > 0f)
            rigidbody.mass = mass;
    }

    // Makes a new airship around a lone part, keeping its pose and motion.
    public static AirshipGroup CreateGroup(IAirshipPart part)
    {
        GameObject groupObject = new GameObject("Airship");
        groupObject.transform.SetParent(FloatingWorldOrigin.origin);
        groupObject.transform.position = part.transform.position;
        groupObject.transform.rotation = part.transform.rotation;

        AirshipGroup group = groupObject.AddComponent<AirshipGroup>();
        if (part is FloatingRigidbody floater)
            group.neverUseGravity = !floater.useGravity;
        // On an active object, Awake runs inside AddComponent before neverUseGravity is set, so
        // gravity is applied here from the flag.
        group.rigidbody.useGravity = !group.neverUseGravity;

        Rigidbody old = part.GetRigidbody();
        if (old)
        {
            // Read before AddPart, which destroys the part's own rigidbody when it differs from
            // the group's.
            group.rigidbody.velocity = old.velocity;
            group.rigidbody.angularVelocity = old.angularVelocity;
            group.rigidbody.drag = old.drag;
            group.rigidbody.angularDrag = old.angularDrag;
        }
        group.AddPart(part);
        return group;
    }
}
