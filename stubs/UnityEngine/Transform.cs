// Stand-in for Unity's Transform: a hierarchy of local positions, rotations and scales whose world
// values are composed through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Transform : Component, IEnumerable
{
    private readonly List<Transform> children = new();
    private Transform parentTransform;
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent
    {
        get => parentTransform;
        set => SetParent(value, true);
    }

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        // Only world position and rotation are kept; Unity's SetParent with worldPositionStays
        // also changes localScale to keep the world scale where it can.
        if (!worldPositionStays) return;
        position = worldPosition;
        rotation = worldRotation;
    }

    public Vector3 position
    {
        get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : parentTransform.rotation.Inverse() * value;
    }

    // Exact through every parent, even with rotations under non-uniform scales.
    private Vector3 TransformPoint(Vector3 point)
    {
        Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentTransform is null ? local : parentTransform.TransformPoint(local);
    }

    private Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 local = parentTransform is null ? point : parentTransform.InverseTransformPoint(point);
        Vector3 unrotated = localRotation.Inverse() * (local - localPosition);
        return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
    }

    public bool IsChildOf(Transform ancestor)
    {
        for (Transform node = this; node is not null; node = node.parentTransform)
            if (node == ancestor) return true;
        return false;
    }

    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}
