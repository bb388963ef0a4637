// Plain stand-in for the Unity engine: the camera's projection and ray casts against box and sphere colliders.
using System;

namespace UnityEngine
{
    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Fixed at 16:9 until set; Unity derives the aspect from the screen or target texture.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public DepthTextureMode depthTextureMode { get; set; }

        private Matrix4x4? m_worldToCamera;
        private Matrix4x4? m_projection;

        // Camera space looks down -z, as in Unity.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_worldToCamera.HasValue)
                    return m_worldToCamera.Value;
                Quaternion rot = transform.rotation;
                Vector3 p = transform.position;
                Vector3 r = rot * Vector3.right, u = rot * Vector3.up, f = rot * Vector3.forward;
                return new Matrix4x4
                {
                    m00 = r.x, m01 = r.y, m02 = r.z, m03 = -Vector3.Dot(r, p),
                    m10 = u.x, m11 = u.y, m12 = u.z, m13 = -Vector3.Dot(u, p),
                    m20 = -f.x, m21 = -f.y, m22 = -f.z, m23 = Vector3.Dot(f, p),
                    m33 = 1f,
                };
            }
            set => m_worldToCamera = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_projection.HasValue)
                    return m_projection.Value;
                float cot = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
                float n = nearClipPlane, fa = farClipPlane;
                return new Matrix4x4
                {
                    m00 = cot / aspect, m11 = cot,
                    m22 = -(fa + n) / (fa - n), m23 = -2f * fa * n / (fa - n),
                    m32 = -1f,
                };
            }
            set => m_projection = value;
        }

        public void ResetWorldToCameraMatrix() => m_worldToCamera = null;

        public void ResetProjectionMatrix() => m_projection = null;

        // x, y in 0..1 across the view; z the depth along the view axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Matrix4x4 v = worldToCameraMatrix, p = projectionMatrix;
            float cx = v.m00 * position.x + v.m01 * position.y + v.m02 * position.z + v.m03;
            float cy = v.m10 * position.x + v.m11 * position.y + v.m12 * position.z + v.m13;
            float depth = -(v.m20 * position.x + v.m21 * position.y + v.m22 * position.z + v.m23);
            return new Vector3(0.5f + 0.5f * p.m00 * cx / depth, 0.5f + 0.5f * p.m11 * cy / depth, depth);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Matrix4x4 v = worldToCameraMatrix, p = projectionMatrix;
            Vector3 local = new Vector3((2f * position.x - 1f) / p.m00, (2f * position.y - 1f) / p.m11, -1f);
            // The view matrix is a rotation and a shift: its transpose undoes the rotation.
            Vector3 dir = new Vector3(
                v.m00 * local.x + v.m10 * local.y + v.m20 * local.z,
                v.m01 * local.x + v.m11 * local.y + v.m21 * local.z,
                v.m02 * local.x + v.m12 * local.y + v.m22 * local.z);
            Vector3 origin = -new Vector3(
                v.m00 * v.m03 + v.m10 * v.m13 + v.m20 * v.m23,
                v.m01 * v.m03 + v.m11 * v.m13 + v.m21 * v.m23,
                v.m02 * v.m03 + v.m12 * v.m13 + v.m22 * v.m23);
            return new Ray(origin, dir);
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Distance along the ray to the shape grown by radius, or -1 when missed or started inside.
        internal abstract float Cast(Vector3 origin, Vector3 dir, float radius, out Vector3 normal);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Uses the object's own localScale rather than its world scale and ignores rotation, so
        /// the box always stays axis-aligned; Unity's box collider turns and scales with the whole
        /// transform.
        /// </summary>
        internal override float Cast(Vector3 origin, Vector3 dir, float radius, out Vector3 normal)
        {
            Vector3 s = transform.localScale;
            Vector3 c = transform.position + new Vector3(center.x * s.x, center.y * s.y, center.z * s.z);
            Vector3 half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f + Vector3.one * radius;
            float[] o = { origin.x - c.x, origin.y - c.y, origin.z - c.z };
            float[] d = { dir.x, dir.y, dir.z };
            float[] h = { half.x, half.y, half.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (Math.Abs(o[i]) > h[i])
                        axis = -2;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    axis = i;
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            normal = Vector3.zero;
            if (axis < 0 || enter > exit || enter < 0f)
                return -1f;
            float sign = -Math.Sign(d[axis]);
            normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            return enter;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override float Cast(Vector3 origin, Vector3 dir, float extra, out Vector3 normal)
        {
            Vector3 s = transform.localScale;
            Vector3 c = transform.position + new Vector3(center.x * s.x, center.y * s.y, center.z * s.z);
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))) + extra;
            Vector3 oc = origin - c;
            float b = Vector3.Dot(oc, dir);
            float disc = b * b - (oc.sqrMagnitude - r * r);
            normal = Vector3.zero;
            if (disc < 0f || oc.sqrMagnitude <= r * r)
                return -1f;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f)
                return -1f;
            normal = (origin + dir * t - c).normalized;
            return t;
        }
    }

    public static class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, 0f, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        private static int Cast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 dir = direction.normalized;
            Collider[] colliders = Object.FindObjectsOfType<Collider>();
            int count = 0;
            foreach (Collider col in colliders)
            {
                if (count >= results.Length)
                    break;
                if (!col.enabled || (layerMask & (1 << col.gameObject.layer)) == 0)
                    continue;
                // UseGlobal is treated like Ignore here. In Unity, UseGlobal follows
                // Physics.queriesHitTriggers, which is on by default, so trigger colliders are
                // hit.
                if (col.isTrigger && triggers != QueryTriggerInteraction.Collide)
                    continue;
                float t = col.Cast(origin, dir, radius, out Vector3 normal);
                if (t < 0f || t > maxDistance)
                    continue;
                results[count++] = new RaycastHit { point = origin + dir * t - normal * radius, normal = normal, distance = t, collider = col };
            }
            return count;
        }
    }
}
