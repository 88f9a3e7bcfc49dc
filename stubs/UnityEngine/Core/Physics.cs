// Stand-in for UnityEngine (camera and physics queries): see the README.md at the repository root.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f;
        public float aspect => Screen.height == 0 ? 1f : (float)Screen.width / Screen.height;

        public static Camera main => Engine.FindObjects(typeof(Camera)).Cast<Camera>()
            .FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Ray ScreenPointToRay(Vector3 p)
        {
            float x = (p.x / Screen.width * 2f - 1f) * TanHalf * aspect, y = (p.y / Screen.height * 2f - 1f) * TanHalf;
            var dir = transform.rotation * new Vector3(x, y, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            var l = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            if (Mathf.Abs(l.z) < 1e-6f) l.z = 1e-6f;
            float x = l.x / (l.z * TanHalf * aspect), y = l.y / (l.z * TanHalf);
            return new Vector3((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height, l.z);
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only sphere colliders ever report a hit in this stub; a plain Collider never intersects
        /// a ray.
        /// </summary>
        internal virtual bool Intersect(Ray ray, out float distance) { distance = 0; return false; }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        internal override bool Intersect(Ray ray, out float distance)
        {
            distance = 0;
            var s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var oc = ray.origin - transform.TransformPoint(center);
            float c = oc.sqrMagnitude - r * r;
            if (c <= 0) return false; // rays starting inside a collider do not hit it
            float b = Vector3.Dot(oc, ray.direction), disc = b * b - c;
            if (b > 0 || disc < 0) return false;
            distance = -b - Mathf.Sqrt(disc);
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }


    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            float best = maxDistance; bool found = false;
            foreach (Collider c in Engine.FindObjects(typeof(Collider)))
                if (c.enabled && c.Intersect(ray, out float d) && d <= best)
                {
                    best = d; found = true;
                    var p = ray.GetPoint(d);
                    hitInfo = new RaycastHit { collider = c, point = p, distance = d, normal = (p - c.transform.TransformPoint((c as SphereCollider)?.center ?? Vector3.zero)).normalized };
                }
            return found;
        }
    }
}
