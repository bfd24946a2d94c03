// Stand-in for the game's Unity physics: colliders and downward surface probes. Rays hit
// live BoxColliders, each an axis-aligned box from its transform's position and scale.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider { }

    public class MeshCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>
        /// The layerMask is ignored and MeshColliders are never hit, unlike Unity, which filters by
        /// layer and hits every collider type.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            direction = direction.normalized;
            int count = 0;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (count == results.Length) break;
                // UseGlobal counts as Ignore here, unlike Unity, where it follows
                // Physics.queriesHitTriggers, which is true by default.
                if (box.isTrigger && queryTriggerInteraction != QueryTriggerInteraction.Collide) continue;
                if (HitBox(box.transform, origin, direction, out float distance, out int axis) && distance <= maxDistance)
                {
                    Vector3 normal = Vector3.zero;
                    normal[axis] = direction[axis] > 0f ? -1f : 1f;
                    results[count++] = new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = box };
                }
            }
            return count;
        }

        // Slab test; a ray that starts inside the box does not hit it.
        private static bool HitBox(Transform t, Vector3 origin, Vector3 direction, out float near, out int axis)
        {
            Vector3 centre = t.position, half = t.lossyScale * 0.5f;
            near = float.NegativeInfinity;
            axis = -1;
            float far = float.PositiveInfinity;
            for (int a = 0; a < 3; a++)
            {
                float min = centre[a] - Mathf.Abs(half[a]), max = centre[a] + Mathf.Abs(half[a]);
                if (Mathf.Abs(direction[a]) < 1e-8f)
                {
                    if (origin[a] < min || origin[a] > max) return false;
                    continue;
                }
                float t1 = (min - origin[a]) / direction[a], t2 = (max - origin[a]) / direction[a];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = a; }
                far = Mathf.Min(far, t2);
            }
            return axis >= 0 && near <= far && near >= 0f;
        }
    }
}
