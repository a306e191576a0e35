/*
 * Defines the contract for objects whose Rigidbody can be added, removed or replaced by a group.
 * Also gives a plain implementation that copies its mass, drag and gravity settings onto whatever
 * body it currently has.
 */
using System;
using UnityEngine;

public interface IVolatileRigidbody
{
    float GetMass();
    void SetRigidbodyValues();
    Rigidbody GetRigidbody();

    Rigidbody Rigidbody { get; set; }
    System.Action<Rigidbody> OnRigidbodyChanged { get; set; }
}

public interface IAirshipPart : IVolatileRigidbody
{
    AirshipGroup AirshipGroup { get; set; }
    Transform transform { get; }
}

public class FloatingRigidbody : MonoBehaviour, IAirshipPart
{
    public AirshipGroup AirshipGroup { get; set; }

    public Rigidbody Rigidbody { get; set; }
    public Action<Rigidbody> OnRigidbodyChanged { get; set; }


    [HideInInspector]public float mass;
    [HideInInspector] public float drag = 0.25f;
    [HideInInspector] public float angularDrag = 0.05f;
    public bool useGravity;


    public float GetMass()
    {
        return mass;
    }

    /// <summary>
    /// Rigidbody must be assigned first; AirshipPart.Collect assigns it right before calling this.
    /// </summary>
    public void SetRigidbodyValues()
    {
        Rigidbody.mass = mass;
        Rigidbody.drag = drag;
        Rigidbody.angularDrag = angularDrag;
        Rigidbody.useGravity = useGravity;
    }

    /// <summary>
    /// Grouped objects report the group's body instead of their own.
    /// </summary>
    public Rigidbody GetRigidbody()
    {
        if (AirshipGroup == null)
        {
            return Rigidbody;
        }
        else
        {
            return AirshipGroup.rigidbody;
        }
    }
}
