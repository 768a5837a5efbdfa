using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoodTidings;

/// <summary>
/// Builds a model from a recipe of primitives, without colliders.
///
/// Part rows of thirteen fields:
///   Name, Type, Parent, px py pz (local position), sx sy sz (scale),
///   rx ry rz (euler degrees), Looked.
/// Type names a primitive (Cube, Sphere, Cylinder, Quad) or Group for an
/// empty pivot. Parent names an earlier Group, or is empty for the model root;
/// a parent must precede its children. Looked names a key in the caller's
/// look table.
/// </summary>
static class ModelBuilder
{
    internal static GameObject Build(Transform parent, object[][] parts, int layer, Func<string, Material> look)
    {
        var root = new GameObject("Model") { layer = layer };
        root.transform.SetParent(parent, false);
        var made = new Dictionary<string, Transform>();
        foreach (object[] part in parts)
        {
            // These are unboxing casts: every number in a row must be a float literal, or an int
            // or double throws InvalidCastException.
            string name = (string)part[0], type = (string)part[1], parent2 = (string)part[2];
            var at = new Vector3((float)part[3], (float)part[4], (float)part[5]);
            var scale = new Vector3((float)part[6], (float)part[7], (float)part[8]);
            var euler = new Vector3((float)part[9], (float)part[10], (float)part[11]);
            // An unknown parent, a parent listed later, or a primitive named as parent all fall
            // back to the root without any warning, because only Groups are recorded.
            Transform founded = parent2.Length > 0 && made.TryGetValue(parent2, out Transform up) ? up : root.transform;
            GameObject node;
            if (type == "Group")
            {
                node = new GameObject(name) { layer = layer };
                made[name] = node.transform;
            }
            else
            {
                // Any type that is not recognised becomes a Sphere.
                PrimitiveType primitive = type == "Cube" ? PrimitiveType.Cube : type == "Cylinder" ? PrimitiveType.Cylinder
                    : type == "Quad" ? PrimitiveType.Quad : PrimitiveType.Sphere;
                node = GameObject.CreatePrimitive(primitive);
                node.name = name;
                // The collider is destroyed immediately, so none exists even for the rest of this
                // frame.
                UnityEngine.Object.DestroyImmediate(node.GetComponent<Collider>());
                node.layer = layer;
                node.GetComponent<Renderer>().sharedMaterial = look((string)part[12]);
                // Scale is applied only to primitives; a Group's scale fields are ignored.
                node.transform.localScale = scale;
            }
            node.transform.SetParent(founded, false);
            node.transform.localPosition = at;
            node.transform.localRotation = Quaternion.Euler(euler);
        }
        return root;
    }
}
