// Stand-in for Unity's UnityEngine.Camera: a perspective camera (vertical field of view, 16:9 at
// 1920x1080) giving viewport rays from its transform; Camera.main is the first
// enabled camera tagged "MainCamera" in an active hierarchy. Nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> s_cameras = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public int pixelWidth { get { return 1920; } }
        public int pixelHeight { get { return 1080; } }

        public float aspect
        {
            get { return pixelWidth / (float)pixelHeight; }
        }

        internal override void OnAttach()
        {
            s_cameras.Add(this);
        }

        static bool Usable(Camera c)
        {
            return !c.m_destroyed && c.m_enabled && (object)c.m_gameObject != null && c.m_gameObject.m_activeInHierarchy;
        }

        public static Camera main
        {
            get
            {
                s_cameras.RemoveAll(c => c.m_destroyed);
                for (int i = 0; i < s_cameras.Count; i++)
                {
                    Camera c = s_cameras[i];
                    if (Usable(c) && c.m_gameObject.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        float TanHalf { get { return (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); } }

        // Ray from the near plane through the viewport point ((0.5, 0.5) is straight ahead).
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Transform t = transform;
            float th = TanHalf;
            var local = new Vector3((pos.x * 2f - 1f) * th * aspect, (pos.y * 2f - 1f) * th, 1f);
            Quaternion rot = t.rotation;
            return new Ray(t.position + rot * (local * nearClipPlane), rot * local);
        }
    }
}
