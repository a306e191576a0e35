/*
 * The force is one static vector shared by every instance and is added each physics step to a body
 * that is not kinematic.
 */
using UnityEngine;

// Pushes its rigidbody with the wind.
public class WindObject : MonoBehaviour
{
    public static Vector3 windForce = new Vector3(1f, 0f, 0.5f);

    public Rigidbody rigidbody;

    private void FixedUpdate()
    {
        if (rigidbody && !rigidbody.isKinematic)
            rigidbody.AddForce(windForce);
    }
}
