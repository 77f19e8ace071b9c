// Stand-in for UnityEngine's Transform and RectTransform (Unity is not available here): a real parent/child hierarchy
// with local and world position, rotation and scale; RectTransform's rect from its size, anchors and pivot.
using System.Collections;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = new Vector3(1f, 1f, 1f);

        internal Transform()
        {
        }

        internal virtual Vector3 GetLocalPosition() => lp;

        internal virtual void SetLocalPosition(Vector3 v) => lp = v;

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        public Vector3 position
        {
            get => parentT == null ? GetLocalPosition() : parentT.TransformPoint(GetLocalPosition());
            set => SetLocalPosition(parentT == null ? value : parentT.InverseTransformPoint(value));
        }

        public Quaternion localRotation
        {
            get => lr;
            set => lr = value;
        }

        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => lr = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 localEulerAngles
        {
            get => lr.eulerAngles;
            set => lr = Quaternion.Euler(value);
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localScale
        {
            get => ls;
            set => ls = value;
        }

        public Vector3 lossyScale => parentT == null ? ls : Mul(parentT.lossyScale, ls);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Transform parent
        {
            get => parentT;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            // Unity throws a UnityException with this message, while this stub throws
            // ArgumentOutOfRangeException.
            if (index < 0 || index >= children.Count)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            }
            return children[index];
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++)
            {
                yield return children[i];
            }
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.gameObject.objName == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }

        /// <summary>
        /// A root transform always reports 0 here, and moving it among its siblings does nothing,
        /// unlike Unity, which orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);

        public void SetSiblingIndex(int index) => MoveSibling(index);

        public void SetAsFirstSibling() => MoveSibling(0);

        public void SetAsLastSibling() => MoveSibling(int.MaxValue);

        void MoveSibling(int index)
        {
            if (parentT != null)
            {
                parentT.children.Remove(this);
                parentT.children.Insert(System.Math.Min(index, parentT.children.Count), this);
            }
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT)
            {
                return;
            }
            for (Transform t = p; t != null; t = t.parentT)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot set the parent of '" + name + "' to itself or one of its children.");
                    return;
                }
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (parentT != null)
            {
                GameObject oldRoot = parentT.root.gameObject;
                gameObject.scene = oldRoot.scene;
                gameObject.keep = oldRoot.keep;
                parentT.children.Remove(this);
            }
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                Vector3 ps = p == null ? new Vector3(1f, 1f, 1f) : p.lossyScale;
                ls = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                rotation = rot;
                position = pos;
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                Loop.Refresh(gameObject);
            }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentT != null)
                {
                    t = t.parentT;
                }
                return t;
            }
        }

        public Vector3 TransformPoint(Vector3 v)
        {
            for (Transform t = this; t != null; t = t.parentT)
            {
                v = t.GetLocalPosition() + t.lr * Mul(t.ls, v);
            }
            return v;
        }

        /// <summary>
        /// Unity exposes InverseTransformPoint publicly, but here it is internal, so code outside
        /// these stubs cannot call it.
        /// </summary>
        internal Vector3 InverseTransformPoint(Vector3 v)
        {
            if (parentT != null)
            {
                v = parentT.InverseTransformPoint(v);
            }
            v = Quaternion.Inverse(lr) * (v - GetLocalPosition());
            return new Vector3(Div(v.x, ls.x), Div(v.y, ls.y), Div(v.z, ls.z));
        }

        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.x != 0f || dir.y != 0f || dir.z != 0f)
            {
                rotation = LookRotation(dir, worldUp);
            }
        }

        public void Rotate(Vector3 eulers) => lr = lr * Quaternion.Euler(eulers);

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

        internal RectTransform ToRect()
        {
            var r = new RectTransform { gameObject = gameObject, parentT = parentT, children = children, lr = lr, ls = ls };
            if (parentT != null)
            {
                parentT.children[parentT.children.IndexOf(this)] = r;
            }
            foreach (Transform c in children)
            {
                c.parentT = r;
            }
            r.SetLocalPosition(lp);
            gameObject.SetTransform(r);
            children = new List<Transform>();
            dead = true;
            return r;
        }

        // The rotation whose forward is f and whose up is as near worldUp as f allows (basis columns right, up, forward).
        static Quaternion LookRotation(Vector3 f, Vector3 worldUp)
        {
            f = f.normalized;
            Vector3 r = Cross(worldUp, f);
            if (r.sqrMagnitude < 1e-12f)
            {
                return Quaternion.LookRotation(f);
            }
            r = r.normalized;
            Vector3 u = Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)System.Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)System.Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)System.Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)System.Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }

        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 anchorMinV = new Vector2(0.5f, 0.5f);
        internal Vector2 anchorMaxV = new Vector2(0.5f, 0.5f);
        internal Vector2 pivotV = new Vector2(0.5f, 0.5f);
        internal Vector2 sizeDeltaV = new Vector2(100f, 100f);

        internal RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get => anchorMinV;
            set => anchorMinV = value;
        }

        public Vector2 anchorMax
        {
            get => anchorMaxV;
            set => anchorMaxV = value;
        }

        public Vector2 pivot
        {
            get => pivotV;
            set => pivotV = value;
        }

        public Vector2 sizeDelta
        {
            get => sizeDeltaV;
            set => sizeDeltaV = value;
        }

        public Vector2 anchoredPosition
        {
            get => new Vector2(lp.x, lp.y);
            set => lp = new Vector3(value.x, value.y, lp.z);
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivotV.x * size.x, -pivotV.y * size.y, size.x, size.y);
            }
        }

        Vector2 Size()
        {
            Vector2 ps = parentT is RectTransform p ? p.Size() : Vector2.zero;
            return new Vector2(sizeDeltaV.x + ps.x * (anchorMaxV.x - anchorMinV.x), sizeDeltaV.y + ps.y * (anchorMaxV.y - anchorMinV.y));
        }

        Vector3 AnchorReference()
        {
            if (!(parentT is RectTransform p))
            {
                return Vector3.zero;
            }
            Rect pr = p.rect;
            return new Vector3(
                pr.x + pr.width * (anchorMinV.x + (anchorMaxV.x - anchorMinV.x) * pivotV.x),
                pr.y + pr.height * (anchorMinV.y + (anchorMaxV.y - anchorMinV.y) * pivotV.y),
                0f);
        }

        internal override Vector3 GetLocalPosition() => lp + AnchorReference();

        internal override void SetLocalPosition(Vector3 v) => lp = v - AnchorReference();

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }
}
