// Stand-in for Unity's engine: physics (colliders, Rigidbody, collisions, joints); nothing is simulated.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // Where the collider is in the world; a test sets it.
        public Bounds bounds { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 position { get; set; }
        public Vector3 linearVelocity { get; set; }

        // Asleep when a test says so; nothing here simulates bodies coming to rest.
        public bool m_sleeping;
        public bool IsSleeping() => m_sleeping;

        // Stand-in bookkeeping, not Unity's: what the forces added so far were, for a test to read.
        public Vector3 LastForce, LastForcePosition, TotalForce;
        public ForceMode LastForceMode;
        public int ForceCount;

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            LastForce = force; LastForcePosition = position; LastForceMode = mode;
            TotalForce += force;
            ForceCount++;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public ContactPoint(Vector3 point, Vector3 normal) { this.point = point; this.normal = normal; }
    }

    // What a collision message gets; a test builds one and sets what it needs.
    public class Collision
    {
        public Rigidbody rigidbody { get; set; }
        public Collider collider { get; set; }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public int contactCount => contacts?.Length ?? 0;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    // The sail's cloth.
    public class Cloth : Component { }

    public class Joint : Component { }
}
