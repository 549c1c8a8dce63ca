// Stand-in for Unity's physics as far as the plug-in uses it: colliders with their settings,
// rigidbodies that hold velocity and mass (no simulation), and raycasts that really hit
// BoxColliders in world space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { VelocityChange = 2 }
    public enum QueryTriggerInteraction { Ignore = 1 }

    public sealed class PhysicsMaterial : Object { }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            return enabled && gameObject.activeInHierarchy && Intersect(ray, maxDistance, out hit);
        }

        /// <summary>
        /// Base colliders never report a hit, so SphereCollider, CapsuleCollider and MeshCollider
        /// are missed by Raycast and RaycastAll here, unlike Unity, where each shape is hit-tested.
        /// </summary>
        internal virtual bool Intersect(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 origin = toLocal.MultiplyPoint(ray.origin), direction = toLocal.MultiplyVector(ray.direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z;
                float d = i == 0 ? direction.x : i == 1 ? direction.y : direction.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter) { enter = near; axis = i; sign = t1 < t2 ? -1f : 1f; }
                exit = Math.Min(exit, far);
            }
            if (enter > exit || exit < 0f || axis < 0 || enter < 0f) return false;
            Vector3 localPoint = origin + direction * enter;
            Vector3 worldPoint = transform.TransformPoint(localPoint);
            float distance = (worldPoint - ray.origin).magnitude;
            if (distance > maxDistance) return false;
            Vector3 localNormal = axis == 0 ? new(sign, 0, 0) : axis == 1 ? new(0, sign, 0) : new(0, 0, sign);
            hit = new RaycastHit { point = worldPoint, normal = transform.TransformDirection(localNormal).normalized, distance = distance, collider = this };
            return true;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
    }

    public sealed class SphereCollider : Collider { }

    public sealed class MeshCollider : Collider { }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        /// <summary>
        /// Nothing integrates linearVelocity or angularVelocity, so unlike Unity the body never
        /// moves or turns on its own.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// This is always the transform's position here, while Unity derives the world center of
        /// mass from the body's colliders and its centerOfMass.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            linearVelocity += force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            angularVelocity += torque;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (collider.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            }
            return hits.ToArray();
        }
    }
}
