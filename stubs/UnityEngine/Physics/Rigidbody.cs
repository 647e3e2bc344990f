// Stand-in for the Unity engine (UnityEngine): rigid bodies integrated on fixed steps (gravity, damping, forces), trigger contacts.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1 }

    public class Rigidbody : Component
    {
        [System.NonSerialized] private Vector3 _force;
        private Vector3 _centerOfMass;
        private bool _hasCenterOfMass;

        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public Vector3 centerOfMass
        {
            get
            {
                if (_hasCenterOfMass) return _centerOfMass;
                Vector3 sum = Vector3.zero;
                var cols = OwnColliders(false);
                foreach (var c in cols) sum += c.bounds.center;
                return cols.Count == 0 ? Vector3.zero : transform.InverseTransformPoint(sum / cols.Count);
            }
            set
            {
                _centerOfMass = value;
                _hasCenterOfMass = true;
            }
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>
        /// Sets the rotation at once, whereas Unity applies MoveRotation during the next physics
        /// step.
        /// </summary>
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            if (mode == ForceMode.Force) _force += force;
            else if (mode == ForceMode.Acceleration) _force += force * mass;
            else linearVelocity += mode == ForceMode.Impulse ? force / mass : force;
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 centre = worldCenterOfMass, d = centre - (explosionPosition - Vector3.up * upwardsModifier);
            float dist = Vector3.Distance(centre, explosionPosition);
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            AddForce((d.sqrMagnitude > 0f ? d.normalized : Vector3.up) * (explosionForce * falloff), mode);
        }

        private void OnEnable()
        {
            if (!Physics.Bodies.Contains(this)) Physics.Bodies.Add(this);
        }

        private void OnDisable() => Physics.Bodies.Remove(this);

        /// <summary>
        /// Velocity is integrated with no collision response, so bodies pass through colliders, and
        /// interpolation is ignored, so the transform moves only on fixed steps, unlike Unity.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (!isKinematic)
            {
                Vector3 v = linearVelocity + _force / mass * dt;
                if (useGravity) v += Physics.gravity * dt;
                linearVelocity = v * (1f / (1f + linearDamping * dt));
                Vector3 w = angularVelocity * (1f / (1f + angularDamping * dt));
                angularVelocity = w = Vector3.ClampMagnitude(w, maxAngularVelocity);
                if (linearVelocity != Vector3.zero) transform.position += linearVelocity * dt;
                if (w.sqrMagnitude > 0f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * transform.rotation;
            }
            _force = Vector3.zero;
        }

        internal List<Collider> OwnColliders(bool includeTriggers)
        {
            var list = new List<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c.IsLive && (includeTriggers || !c.isTrigger) && c.attachedRigidbody == this) list.Add(c);
            return list;
        }
    }
}
