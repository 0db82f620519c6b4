// Stand-in for the Unity engine: plain 2D physics data (bodies, box colliders, joints, collisions) and overlap queries; no simulation.
using System.Linq;

namespace UnityEngine
{
    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;

        /// <summary>The transform's world position.</summary>
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }
    }

    public class Collider2D : Behaviour
    {
        /// <summary>The body on this object or the nearest parent.</summary>
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>(true);

        /// <summary>A point at the transform's position; shapes give it a size.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Touching when both are live and enabled and their bounds overlap or meet.</summary>
        public bool IsTouching(Collider2D collider) => Physics2D.Live(this) && Physics2D.Live(collider) && bounds.Intersects(collider.bounds);
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        /// <summary>Centred on the transform, size times the absolute lossy scale (rotation ignored).</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(size.x * Mathf.Abs(s.x), size.y * Mathf.Abs(s.y), 0f));
            }
        }
    }

    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponent<Rigidbody2D>();
    }

    /// <summary>
    /// What a collision message carries, seen from the receiver: collider/rigidbody/gameObject are the other party,
    /// otherCollider/otherRigidbody the receiver's own. The host fills it.
    /// </summary>
    public class Collision2D
    {
        public Collider2D collider { get; set; }
        public Collider2D otherCollider { get; set; }
        public Rigidbody2D rigidbody { get; set; }
        public Rigidbody2D otherRigidbody { get; set; }
        public Vector2 relativeVelocity { get; set; }
        public GameObject gameObject { get; set; }

        public Collision2D()
        {
        }

        /// <summary>Bodies and object are taken from the colliders; relativeVelocity from their bodies unless given.</summary>
        public Collision2D(Collider2D collider, Collider2D otherCollider, Vector2? relativeVelocity = null)
        {
            this.collider = collider;
            this.otherCollider = otherCollider;
            rigidbody = collider ? collider.attachedRigidbody : null;
            otherRigidbody = otherCollider ? otherCollider.attachedRigidbody : null;
            gameObject = collider ? collider.gameObject : null;
            this.relativeVelocity = relativeVelocity ?? (rigidbody ? rigidbody.velocity : Vector2.zero) - (otherRigidbody ? otherRigidbody.velocity : Vector2.zero);
        }
    }

    public static class Physics2D
    {
        internal static bool Live(Collider2D c) => c && c.enabled && c.gameObject.activeInHierarchy;

        private static Collider2D[] Colliders(int layerMask) =>
            Object.Live.Values.OfType<Collider2D>().Where(c => Live(c) && (layerMask & (1 << c.gameObject.layer)) != 0).ToArray();

        /// <summary>Live colliders whose bounds come within radius of the point.</summary>
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = -1) =>
            Colliders(layerMask).Where(c =>
            {
                Bounds b = c.bounds;
                float dx = Mathf.Max(0f, Mathf.Max(b.min.x - point.x, point.x - b.max.x)), dy = Mathf.Max(0f, Mathf.Max(b.min.y - point.y, point.y - b.max.y));
                return dx * dx + dy * dy <= radius * radius;
            }).ToArray();

        /// <summary>Live colliders whose bounds overlap the box (angle ignored: axis aligned).</summary>
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = -1)
        {
            var box = new Bounds(point, new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), 0f));
            return Colliders(layerMask).Where(c => c.bounds.Intersects(box)).ToArray();
        }
    }
}
