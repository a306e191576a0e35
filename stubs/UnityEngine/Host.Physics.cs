// Stand-in for Unity's physics messages: the host sends the collision and trigger messages that the stand-in's physics does not solve.
namespace UnityEngine
{
    public static partial class Host
    {
        public static void SendCollisionEnter(GameObject target, GameObject other, Vector3 relativeVelocity)
        {
            Collider collider = other.GetComponent<Collider>();
            Rigidbody body = Physics.BodyOf(other.transform);
            Collision collision = new Collision { gameObject = other, collider = collider, rigidbody = body, transform = body ? body.transform : other.transform, relativeVelocity = relativeVelocity };
            MonoBehaviour.SendMessageToAll(target, "OnCollisionEnter", collision);
        }

        public static void SendTriggerEnter(GameObject target, Collider other)
        {
            MonoBehaviour.SendMessageToAll(target, "OnTriggerEnter", other);
        }
    }
}
