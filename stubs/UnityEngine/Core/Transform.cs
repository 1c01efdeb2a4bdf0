// Stand-in for Unity's Transform: position, rotation and scale relative to a parent, the children in sibling
// order, and the conversions between local and world space.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform parentTransform;
		internal List<Transform> children = new List<Transform>();
		Vector3 localPositionField;
		Quaternion localRotationField = Quaternion.identity;
		Vector3 localScaleField = Vector3.one;

		protected Transform() { }

		public Vector3 localPosition { get { return localPositionField; } set { localPositionField = value; } }
		public Quaternion localRotation { get { return localRotationField; } set { localRotationField = value; } }
		public Vector3 localScale { get { return localScaleField; } set { localScaleField = value; } }

		public Vector3 localEulerAngles
		{
			get { return localRotationField.eulerAngles; }
		}

		public Vector3 position
		{
			get { return parentTransform == null ? localPositionField : parentTransform.TransformPoint(localPositionField); }
			set { localPositionField = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return parentTransform == null ? localRotationField : parentTransform.rotation * localRotationField; }
			set { localRotationField = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
		}

		public Vector3 eulerAngles
		{
			get { return rotation.eulerAngles; }
		}

		/// <summary>The world scale, read off the world matrix with the world rotation taken out.</summary>
		public Vector3 lossyScale
		{
			get
			{
				Matrix4x4 m = localToWorldMatrix;
				Quaternion r = rotation;
				return new Vector3(
					Vector3.Dot(m.MultiplyVector(Vector3.right), r * Vector3.right),
					Vector3.Dot(m.MultiplyVector(Vector3.up), r * Vector3.up),
					Vector3.Dot(m.MultiplyVector(Vector3.forward), r * Vector3.forward));
			}
		}

		public Vector3 forward
		{
			get { return rotation * Vector3.forward; }
		}

		public Vector3 right
		{
			get { return rotation * Vector3.right; }
		}

		public Vector3 up
		{
			get { return rotation * Vector3.up; }
		}

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
				return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
			}
		}

		public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

		public Vector3 TransformPoint(Vector3 p)
		{
			Vector3 inParent = localPositionField + localRotationField * Vector3.Scale(localScaleField, p);
			return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
		}

		public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

		/// <summary>Local vector to world: scaled and rotated through each level, not moved.</summary>
		public Vector3 TransformVector(Vector3 v)
		{
			Vector3 inParent = localRotationField * Vector3.Scale(localScaleField, v);
			return parentTransform == null ? inParent : parentTransform.TransformVector(inParent);
		}

		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
			return DivideByScale(Quaternion.Inverse(localRotationField) * (inParent - localPositionField));
		}

		public Vector3 InverseTransformVector(Vector3 v)
		{
			Vector3 inParent = parentTransform == null ? v : parentTransform.InverseTransformVector(v);
			return DivideByScale(Quaternion.Inverse(localRotationField) * inParent);
		}

		Vector3 DivideByScale(Vector3 v)
		{
			Vector3 s = localScaleField;
			return new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);
		}

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 dir = worldPosition - position;
			if (dir != Vector3.zero)
				rotation = Quaternion.LookRotation(dir, worldUp);
		}

		/// <summary>Turns by angle degrees about an axis given in local space.</summary>
		public void Rotate(Vector3 axis, float angle)
		{
			localRotationField = localRotationField * Quaternion.AngleAxis(angle, axis);
		}

		/// <summary>Turns by angle degrees about a world axis through a world point, moving and rotating.</summary>
		public void RotateAround(Vector3 point, Vector3 axis, float angle)
		{
			Quaternion q = Quaternion.AngleAxis(angle, axis);
			position = point + q * (position - point);
			rotation = q * rotation;
		}

		public Transform parent
		{
			get { return parentTransform; }
			set { SetParent(value, true); }
		}

		public void SetParent(Transform newParent) => SetParent(newParent, true);

		/// <summary>With worldPositionStays the world pose (and, as far as it can, the world scale) is kept.</summary>
		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			if (newParent == parentTransform)
				return;
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			parentTransform?.children.Remove(this);
			parentTransform = newParent;
			newParent?.children.Add(this);
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
				localScaleField = new Vector3(ps.x == 0f ? 0f : scale.x / ps.x, ps.y == 0f ? 0f : scale.y / ps.y, ps.z == 0f ? 0f : scale.z / ps.z);
			}
			RefreshTree();
		}

		public int childCount => children.Count;

		/// <summary>
		/// An index out of range throws the list's ArgumentOutOfRangeException here. Unity throws a
		/// UnityException.
		/// </summary>
		public Transform GetChild(int index) => children[index];

		/// <summary>A child by name, or by a path of names separated by '/'; inactive children count.</summary>
		public Transform Find(string name)
		{
			Transform t = this;
			foreach (string part in name.Split('/'))
			{
				t = t.children.Find(c => c.name == part);
				if (t == null)
					return null;
			}
			return t;
		}

		public Transform FindChild(string name) => Find(name);

		/// <summary>
		/// A root object reads 0 here and ignores SetSiblingIndex. Unity gives and changes its
		/// place among the scene's root objects.
		/// </summary>
		public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

		public void SetSiblingIndex(int index)
		{
			if (parentTransform == null)
				return;
			List<Transform> list = parentTransform.children;
			list.Remove(this);
			list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
		}

		public void SetAsFirstSibling() => SetSiblingIndex(0);

		/// <summary>
		/// A foreach walks a copy of the children taken at the start, so children moved or detached
		/// during the loop are still visited. Unity's enumerator reads the live child list by
		/// index.
		/// </summary>
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

		/// <summary>Refreshes the lifecycle of every component on this object and below (after SetActive/SetParent).</summary>
		internal void RefreshTree()
		{
			foreach (Component c in gameObject.components.ToArray())
				c.Refresh();
			foreach (Transform child in children.ToArray())
				child.RefreshTree();
		}

		/// <summary>AddComponent of a Transform subclass: the new one takes over parent, children and local values.</summary>
		internal Transform ReplaceWith(Type transformType)
		{
			var t = (Transform)Activator.CreateInstance(transformType, true);
			t.gameObjectField = gameObjectField;
			t.localPositionField = localPositionField;
			t.localRotationField = localRotationField;
			t.localScaleField = localScaleField;
			t.parentTransform = parentTransform;
			if (parentTransform != null)
				parentTransform.children[parentTransform.children.IndexOf(this)] = t;
			t.children = children;
			foreach (Transform child in children)
				child.parentTransform = t;
			children = new List<Transform>();
			parentTransform = null;
			gameObjectField.components[0] = t;
			destroyed = true;
			return t;
		}

		internal void CopyLocalValuesFrom(Transform source)
		{
			localPositionField = source.localPositionField;
			localRotationField = source.localRotationField;
			localScaleField = source.localScaleField;
		}
	}
}
