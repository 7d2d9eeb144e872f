// Stand-in for the Unity engine's physics module (colliders, rigidbodies, scene queries, layers),
// written for this project. Plain geometry, no simulation: every enabled collider of an active
// object is its world-space axis-aligned box; queries test rays, spheres and boxes against those.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16,
        FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider == null ? null : m_Collider.transform;
        public Rigidbody rigidbody => m_Collider == null ? null : m_Collider.attachedRigidbody;
    }

    public struct LayerMask
    {
        static readonly string[] names = BuildNames();
        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int value) => new LayerMask { m_Mask = value };

        static string[] BuildNames()
        {
            var table = new string[32];
            table[0] = "Default"; table[1] = "TransparentFX"; table[2] = "Ignore Raycast"; table[4] = "Water";
            table[5] = "UI"; table[9] = "character"; table[10] = "piece"; table[11] = "terrain"; table[12] = "item";
            table[13] = "ghost"; table[14] = "character_trigger"; table[15] = "static_solid";
            table[16] = "Default_small"; table[17] = "character_net"; table[18] = "vehicle";
            table[19] = "piece_nonsolid"; table[21] = "viewblock"; table[22] = "character_ghost";
            table[23] = "hitbox"; table[24] = "character_noenv";
            return table;
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < names.Length; i++) if (names[i] != null && names[i] == layerName) return i;
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>Base of every collider; its shape is given by LocalBounds.</summary>
    public class Collider : Component
    {
        static readonly List<Collider> all = new List<Collider>();
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;

        public Collider() { lock (all) all.Add(this); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public bool providesContacts { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => Geometry.ToWorld(transform, LocalBounds());

        /// <summary>Local-space box of the shape; a plain Collider is a unit cube.</summary>
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.one);
        internal virtual bool HasShape => true;

        internal bool Queryable => this != null && m_Enabled && HasShape && gameObject.activeInHierarchy;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Queryable) return false;
            return Geometry.RayBox(this, ray.origin, ray.direction, maxDistance, 0f, out hitInfo);
        }

        public Vector3 ClosestPoint(Vector3 position) => Geometry.Clamp(bounds, position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => Geometry.Clamp(bounds, position);

        /// <summary>Live colliders (destroyed ones are dropped).</summary>
        internal static List<Collider> Live()
        {
            lock (all)
            {
                all.RemoveAll(c => c == null);
                return new List<Collider>(all);
            }
        }
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Bounds LocalBounds() => new Bounds(m_Center, m_Size);
    }

    public class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        internal override Bounds LocalBounds() => new Bounds(m_Center, Vector3.one * (2f * m_Radius));
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get => m_Direction; set => m_Direction = value; }

        internal override Bounds LocalBounds()
        {
            float along = Mathf.Max(m_Height, 2f * m_Radius), across = 2f * m_Radius;
            var size = new Vector3(across, across, across);
            if (m_Direction == 0) size.x = along; else if (m_Direction == 2) size.z = along; else size.y = along;
            return new Bounds(m_Center, size);
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] bool m_Convex;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool convex { get => m_Convex; set => m_Convex = value; }
        internal override bool HasShape => m_Mesh != null;
        internal override Bounds LocalBounds() => m_Mesh == null ? new Bounds() : m_Mesh.bounds;
    }

    public class Rigidbody : Component
    {
        [SerializeField] float m_Mass = 1f;
        [SerializeField] float m_LinearDamping;
        [SerializeField] float m_AngularDamping = 0.05f;
        [SerializeField] bool m_UseGravity = true;
        [SerializeField] bool m_IsKinematic;
        [SerializeField] RigidbodyConstraints m_Constraints;
        [SerializeField] RigidbodyInterpolation m_Interpolate;
        [SerializeField] CollisionDetectionMode m_CollisionDetection;
        Vector3 linear, angular;
        bool sleeping;
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();

        static Rigidbody() { Engine.PhysicsStep += Move; }

        public Rigidbody() { lock (bodies) bodies.Add(this); }

        /// <summary>The only simulation: each frame a free body moves by its velocity (no gravity, no contacts).</summary>
        static void Move()
        {
            List<Rigidbody> live;
            lock (bodies) { bodies.RemoveAll(b => b == null); live = new List<Rigidbody>(bodies); }
            float dt = Time.fixedDeltaTime;
            foreach (Rigidbody body in live)
            {
                if (body.m_IsKinematic || body.sleeping || body.linear.sqrMagnitude < 1e-10f || !body.gameObject.activeInHierarchy) continue;
                // Only linear velocity moves a body here. FreezePosition constraints are not
                // applied, and angular velocity never turns the body. In Unity, those flags hold
                // the frozen axes and angular velocity rotates the body each physics step.
                body.transform.position = body.transform.position + body.linear * dt;
                if (body.m_LinearDamping > 0f) body.linear *= Mathf.Clamp01(1f - body.m_LinearDamping * dt);
            }
        }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get => linear; set { linear = value; sleeping = false; } }
        public Vector3 velocity { get => linear; set { linear = value; sleeping = false; } }
        public Vector3 angularVelocity { get => angular; set => angular = value; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public float linearDamping { get => m_LinearDamping; set => m_LinearDamping = value; }
        public float drag { get => m_LinearDamping; set => m_LinearDamping = value; }
        public float angularDamping { get => m_AngularDamping; set => m_AngularDamping = value; }
        public float angularDrag { get => m_AngularDamping; set => m_AngularDamping = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation
        {
            get => (m_Constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => m_Constraints = value ? m_Constraints | RigidbodyConstraints.FreezeRotation : m_Constraints & ~RigidbodyConstraints.FreezeRotation;
        }
        public RigidbodyConstraints constraints { get => m_Constraints; set => m_Constraints = value; }
        public RigidbodyInterpolation interpolation { get => m_Interpolate; set => m_Interpolate = value; }
        public CollisionDetectionMode collisionDetectionMode { get => m_CollisionDetection; set => m_CollisionDetection = value; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public float maxAngularVelocity { get; set; } = 50f;

        /// <summary>
        /// This stub sets the transform at once. Unity applies MovePosition during the next physics
        /// step and interpolates a kinematic body. MoveRotation below works the same way with the
        /// rotation.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void Sleep() { sleeping = true; linear = Vector3.zero; angular = Vector3.zero; }
        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            linearVelocity = linear + Change(force, mode);
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            angular = angular + Change(torque, mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 away = position - explosionPosition;
            float distance = away.magnitude;
            if (explosionRadius > 0f && distance > explosionRadius) return;
            float scale = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
            Vector3 direction = distance > 1e-5f ? away / distance : Vector3.up;
            // Here the upwards modifier is added to the push direction. In Unity it instead shifts
            // the explosion point downward by that amount before the push direction is worked out.
            AddForce((direction + Vector3.up * upwardsModifier).normalized * (explosionForce * scale), mode);
        }

        /// <summary>
        /// This stub ignores the point and returns the linear velocity alone. In Unity, the point
        /// velocity also includes the rotational part: the angular velocity crossed with the
        /// point's offset from the centre of mass.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linear;

        Vector3 Change(Vector3 amount, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / m_Mass;
                case ForceMode.VelocityChange: return amount;
                default: return amount * (Time.fixedDeltaTime / m_Mass);
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        static readonly Dictionary<(int, int), bool> ignoredPairs = new Dictionary<(int, int), bool>();
        static readonly bool[,] ignoredLayers = new bool[32, 32];

        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static Physics() { Engine.Resetting += Reset; }

        static void Reset()
        {
            lock (ignoredPairs) ignoredPairs.Clear();
            Array.Clear(ignoredLayers, 0, ignoredLayers.Length);
            queriesHitTriggers = true;
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        /// <summary>Transforms are read live by every query, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        // ---- raycasts ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 delta = end - start;
            return Raycast(start, delta, out hitInfo, delta.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction).ToArray();

        // ---- overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(b => Geometry.SqrDistance(b, position) <= radius * radius, layerMask, queryTriggerInteraction).ToArray();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(b => Geometry.SqrDistance(b, position) <= radius * radius, layerMask, queryTriggerInteraction).Count > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents)
            => OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds box = Geometry.OrientedBox(center, halfExtents, orientation);
            return Overlap(b => Geometry.Intersects(b, box), layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents)
            => CheckBox(center, halfExtents, Quaternion.identity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds box = Geometry.OrientedBox(center, halfExtents, orientation);
            return Overlap(b => Geometry.Intersects(b, box), layerMask, queryTriggerInteraction).Count > 0;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(b => Geometry.SegmentSqrDistance(b, point0, point1) <= radius * radius, layerMask, queryTriggerInteraction).ToArray();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(b => Geometry.SegmentSqrDistance(b, start, end) <= radius * radius, layerMask, queryTriggerInteraction).Count > 0;

        /// <summary>
        /// The position and rotation arguments are ignored here, so the collider's current
        /// transform is used. In Unity, the collider is placed at the given pose for this query.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
            => collider.ClosestPoint(point);

        // ---- collision pairs and layers ----

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) throw new ArgumentNullException(collider1 == null ? nameof(collider1) : nameof(collider2));
            lock (ignoredPairs)
            {
                if (ignore) ignoredPairs[Pair(collider1, collider2)] = true;
                else ignoredPairs.Remove(Pair(collider1, collider2));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            if (collider1 == null || collider2 == null) return false;
            lock (ignoredPairs) return ignoredPairs.ContainsKey(Pair(collider1, collider2));
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            ignoredLayers[layer1, layer2] = ignore;
            ignoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // ---- shared query code ----

        static bool Passes(Collider collider, int layerMask, QueryTriggerInteraction query)
        {
            if (!collider.Queryable) return false;
            if ((layerMask & (1 << collider.gameObject.layer)) == 0) return false;
            if (!collider.isTrigger) return true;
            return query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask,
            QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return hits;
            foreach (Collider collider in Collider.Live())
                if (Passes(collider, layerMask, query)
                    && Geometry.RayBox(collider, origin, direction, maxDistance, radius, out RaycastHit hit))
                    hits.Add(hit);
            // Hits come back sorted nearest first, so RaycastAll, SphereCastAll and
            // RaycastNonAlloc return or fill their results in that order. Unity gives no order for
            // these results.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static List<Collider> Overlap(Func<Bounds, bool> test, int layerMask, QueryTriggerInteraction query)
        {
            var found = new List<Collider>();
            foreach (Collider collider in Collider.Live())
                if (Passes(collider, layerMask, query) && test(collider.bounds)) found.Add(collider);
            return found;
        }
    }

    /// <summary>Box maths shared by physics and rendering.</summary>
    internal static class Geometry
    {
        internal static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        /// <summary>World-space axis-aligned box around the eight transformed corners of a local box.</summary>
        internal static Bounds ToWorld(Transform transform, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Bounds result = default;
            bool first = true;
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 corner = transform.TransformPoint(new Vector3(c.x + e.x * x, c.y + e.y * y, c.z + e.z * z));
                        if (first) { result = new Bounds(corner, Vector3.zero); first = false; }
                        else result.Encapsulate(corner);
                    }
            return result;
        }

        internal static Bounds OrientedBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            Bounds result = new Bounds(center, Vector3.zero);
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        result.Encapsulate(center + orientation * new Vector3(halfExtents.x * x, halfExtents.y * y, halfExtents.z * z));
            return result;
        }

        internal static Vector3 Clamp(Bounds b, Vector3 p)
        {
            Vector3 min = b.min, max = b.max;
            return new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
        }

        internal static float SqrDistance(Bounds b, Vector3 p) => (Clamp(b, p) - p).sqrMagnitude;

        internal static bool Intersects(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
        }

        /// <summary>Squared distance from a segment to a box, by sampling the segment finely.</summary>
        internal static float SegmentSqrDistance(Bounds b, Vector3 start, Vector3 end)
        {
            float length = (end - start).magnitude;
            int steps = Mathf.Clamp(Mathf.CeilToInt(length / 0.05f), 1, 2000);
            float best = float.MaxValue;
            for (int i = 0; i <= steps; i++)
                best = Mathf.Min(best, SqrDistance(b, Vector3.Lerp(start, end, i / (float)steps)));
            return best;
        }

        static bool Inside(Vector3 min, Vector3 max, Vector3 p)
            => p.x > min.x && p.x < max.x && p.y > min.y && p.y < max.y && p.z > min.z && p.z < max.z;

        /// <summary>
        /// Slab test of a ray (or a sphere of the radius swept along it) against the collider's world
        /// box. A ray that starts inside the box does not hit it, as in Unity.
        /// </summary>
        internal static bool RayBox(Collider collider, Vector3 origin, Vector3 direction, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            Bounds b = collider.bounds;
            Vector3 min = b.min - Vector3.one * radius, max = b.max + Vector3.one * radius;
            if (Inside(min, max, origin)) return false;
            Vector3 dir = direction.normalized;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float o = Axis(origin, i), d = Axis(dir, i), lo = Axis(min, i), hi = Axis(max, i);
                if (Mathf.Abs(d) < 1e-9f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > maxDistance) return false;
            Vector3 normal = Vector3.zero;
            float sign = Axis(dir, axis) > 0f ? -1f : 1f;
            if (axis == 0) normal.x = sign; else if (axis == 1) normal.y = sign; else normal.z = sign;
            hit.m_Collider = collider;
            hit.distance = tmin;
            hit.point = origin + dir * tmin - normal * radius;
            hit.normal = normal;
            return true;
        }
    }
}
