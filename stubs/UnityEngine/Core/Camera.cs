// Stand-in for Unity's UnityEngine.Camera: a perspective camera (vertical field of view, 16:9 at
// 1920x1080) giving rays and viewport/screen mappings from its transform; Camera.main is the first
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
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth { get { return 1920; } }
        public int pixelHeight { get { return 1080; } }

        float m_aspect = -1f;

        public float aspect
        {
            get { return m_aspect > 0f ? m_aspect : pixelWidth / (float)pixelHeight; }
            set { m_aspect = value; }
        }

        public void ResetAspect()
        {
            m_aspect = -1f;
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

        public static Camera current { get { return null; } }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in s_cameras)
                {
                    if (Usable(c))
                    {
                        list.Add(c);
                    }
                }
                return list.ToArray();
            }
        }

        public static int allCamerasCount { get { return allCameras.Length; } }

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

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, pos.z));
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float z = local.z;
            if (Math.Abs(z) < 1E-6f)
            {
                z = z < 0f ? -1E-6f : 1E-6f;
            }
            float th = TanHalf;
            return new Vector3((local.x / (z * th * aspect) + 1f) * 0.5f, (local.y / (z * th) + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        // pos.z is the distance in front of the camera.
        public Vector3 ViewportToWorldPoint(Vector3 pos)
        {
            Transform t = transform;
            float th = TanHalf;
            var local = new Vector3((pos.x * 2f - 1f) * th * aspect * pos.z, (pos.y * 2f - 1f) * th * pos.z, pos.z);
            return t.position + t.rotation * local;
        }

        public Vector3 ScreenToWorldPoint(Vector3 pos)
        {
            return ViewportToWorldPoint(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, pos.z));
        }
    }
}
