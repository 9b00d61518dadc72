// Part of the Unity engine stand-in for BrasaVia: Rigidbody — each fixed step a non-kinematic body moves by its
// velocity (forces and gravity folded in); MovePosition/MoveRotation take effect on the next step. No collision response.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        /// <summary>
        /// This value is stored but never read, so the Transform only changes at fixed steps. Unity
        /// smooths the rendered pose between steps when Interpolate or Extrapolate is set.
        /// </summary>
        public RigidbodyInterpolation interpolation;
        public Vector3 linearVelocity;
        /// <summary>Radians per second, world space.</summary>
        public Vector3 angularVelocity;

        [NonSerialized] private Vector3 _deltaV;
        [NonSerialized] private Vector3? _movePosition;
        [NonSerialized] private Quaternion? _moveRotation;

        static Rigidbody() => Physics.Hook();

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MovePosition(Vector3 position) => _movePosition = position;
        public void MoveRotation(Quaternion rot) => _moveRotation = rot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f, dt = Time.fixedDeltaTime;
            _deltaV += mode switch
            {
                ForceMode.Force => force * (dt / m),
                ForceMode.Acceleration => force * dt,
                ForceMode.Impulse => force / m,
                _ => force,
            };
        }

        internal void Simulate(float dt)
        {
            if (_movePosition.HasValue) { transform.position = _movePosition.Value; _movePosition = null; }
            if (_moveRotation.HasValue) { transform.rotation = _moveRotation.Value; _moveRotation = null; }
            if (isKinematic) { _deltaV = Vector3.zero; return; }
            linearVelocity += _deltaV + (useGravity ? Physics.gravity * dt : Vector3.zero);
            _deltaV = Vector3.zero;
            if (linearVelocity != Vector3.zero) transform.position += linearVelocity * dt;
            float w = angularVelocity.magnitude;
            if (w > 0f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * transform.rotation;
        }
    }
}
