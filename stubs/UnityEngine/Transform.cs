// Stand-in for the Unity engine (UnityEngine): Transform (real hierarchy and TRS math) and RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform par;
        internal List<Transform> kids = new();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix => par is null ? Matrix4x4.TRS(lp, lr, ls) : par.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => par is null ? lp : par.TransformPoint(lp);
            set => lp = par is null ? value : par.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => par is null ? lr : par.rotation * lr;
            set => lr = par is null ? value : Quaternion.Inverse(par.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        // World scale with the rotation taken out (exact without skew).
        public Vector3 lossyScale
        {
            get
            {
                var m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; lr = localRotation; }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        // Level by level like the engine, so a zero scale gives 0 instead of a broken inverse.
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (par is not null) position = par.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(lr) * (position - lp));
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        Vector3 Unscale(Vector3 v) => new Vector3(Div(v.x, ls.x), Div(v.y, ls.y), Div(v.z, ls.z));
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public Transform parent { get => par; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.par is not null) t = t.par; return t; } }
        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t.par) if (t == parent) return true;
            return false;
        }

        // A descendant by path of child names ("a/b/c"), inactive ones included.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.kids.Find(k => k.name == part);
                if (t is null) return null;
            }
            return t;
        }
        internal string Path() => par is null ? name : par.Path() + "/" + name;

        // With worldPositionStays the world position, rotation and (as far as TRS allows) scale are kept.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == par) return;
            if (p is not null && p.IsChildOf(this)) { Debug.LogError("Cannot make a transform a child of itself or of its descendants."); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = m_go.activeInHierarchy;
            var scene = root.m_go.home;
            Detach();
            par = p;
            if (p is null) { m_go.home = scene; scene?.roots.Add(m_go); }
            else p.kids.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                if (p is not null) { var s = p.lossyScale; scale = new Vector3(Div(scale.x, s.x), Div(scale.y, s.y), Div(scale.z, s.z)); }
                ls = scale;
            }
            if (was != m_go.activeInHierarchy) GameObject.Propagate(m_go, !was);
        }

        // Unhooks this transform from its parent or from its scene's root list.
        internal void Detach()
        {
            if (par is not null) par.kids.Remove(this);
            else m_go.home?.roots.Remove(m_go);
            par = null;
        }
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    }
}
