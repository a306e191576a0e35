/*
 * Keeps a world object rooted until something at least as heavy pulls on it, then frees it as a
 * falling physics body, once. Awake finds or adds a rigidbody, which is kinematic when it had to
 * be added. AddForce moves the object under the world origin and hands it to physics.
 * OnRigidbodyChanged falls back to the object's own body when it is given none.
 */
using System;
using UnityEngine;

// An object rooted in the world (tree, rock); pulled by a body at least as heavy, it breaks free.
public class Extractable : MonoBehaviour
{
    public float mass = 1f;
    public Rigidbody rigidbody;
    public Resource.Type type;
    public float extractionTime = 5f;
    public Action OnDestroyed;

    private void Awake()
    {
        if (!rigidbody && !TryGetComponent(out rigidbody))
        {
            rigidbody = gameObject.AddComponent<Rigidbody>();
            rigidbody.isKinematic = true;
        }
    }

    public void AddForce(float pullingMass)
    {
        if (!enabled || pullingMass < mass)
            return;

        enabled = false;
        transform.SetParent(FloatingWorldOrigin.origin);
        rigidbody.isKinematic = false;
        rigidbody.useGravity = true;
        rigidbody.mass = mass;
        rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
    }

    public void OnRigidbodyChanged(Rigidbody newRigidbody)
    {
        rigidbody = newRigidbody ? newRigidbody : GetComponent<Rigidbody>();
    }
}
