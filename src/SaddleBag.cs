using System.Collections.Generic;
using UnityEngine;

namespace GoodTidings;

// A saddle bag model built from its parts, dressed in materials taken from the game's own
// prefabs, which are not bundled.
internal static class SaddleBag
{
    private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
    private static readonly Dictionary<int, Mesh> RoughMeshes = new Dictionary<int, Mesh>();

    internal static GameObject Build(Transform parent)
    {
        // Harvest runs when nothing has been harvested yet or an entry is still null.
        if (Materials.Count == 0 || Materials.ContainsValue(null))
        {
            Harvest();
        }
        GameObject bag = ModelBuilder.Build(parent, SaddleBagModel.Parts, parent.gameObject.layer, delegate(string name)
        {
            // Harvest always sets the Leather key, so part material names it does not know fall
            // back to it.
            return Materials.TryGetValue(name, out Material m) ? m : Materials["Leather"];
        });
        bag.name = "goodtidings_saddlebag";
        // Every cube part gets its own rough mesh, so the seams read hand made.
        int i = 0;
        foreach (MeshFilter mf in bag.GetComponentsInChildren<MeshFilter>())
        {
            // Every mesh filter is counted, even the skipped ones, so a part's seed depends on its
            // place in the hierarchy.
            i++;
            bool cube = mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("Cube");
            if (!cube)
            {
                continue;
            }
            // Bigger bulges where the bag is big, smaller where it is small.
            string part = mf.gameObject.name;
            float puff, wobble;
            if (part == "body") {
                puff = 0.16f; wobble = 0.07f;
            } else if (part == "pouch") {
                puff = 0.22f; wobble = 0.08f;
            } else if (part.StartsWith("flap")) {
                puff = 0.06f; wobble = 0.07f;
            } else if (part.StartsWith("buckle")) {
                puff = 0f; wobble = 0.02f;
            } else {
                puff = 0.03f; wobble = 0.05f;
            }
            // The third filter gets seed 23757. The same seed, puff and wobble reuse one cached
            // mesh.
            mf.sharedMesh = Rough(i * 7919, puff, wobble);
        }
        return bag;
    }

    // A unit box of gridded faces, each bulging out in the middle and wobbled, cached by its
    // seed, puff and wobble.
    private static Mesh Rough(int seed, float puff, float wobble)
    {
        // Seed 7919, puff 0.16 and wobble 0.07 give 7919*31 + 160*7 + 70 = 246679.
        int key = seed * 31 + Mathf.RoundToInt(puff * 1000) * 7 + Mathf.RoundToInt(wobble * 1000);
        // A cached mesh that has been destroyed is built again.
        if (RoughMeshes.TryGetValue(key, out Mesh cache) && cache)
        {
            return cache;
        }
        // A warp of sines on each axis at their own frequency and phase, so no two parts look
        // the same.
        System.Random rnd = new System.Random(seed);
        float[] phases = new float[9];
        for (int i = 0; i < phases.Length; i++)
        {
            phases[i] = (float)rnd.NextDouble() * Mathf.PI * 2;
        }
        Vector3 Wobble(Vector3 id)
        {
            // Each axis mixes sines of the other two axes with weights 0.6 and 0.4, so it moves at
            // most wobble.
            return wobble * new Vector3(
                Mathf.Sin(id.y * 5.1f + phases[0]) * 0.6f + Mathf.Sin(id.z * 7.3f + phases[1]) * 0.4f,
                Mathf.Sin(id.z * 4.7f + phases[2]) * 0.6f + Mathf.Sin(id.x * 6.9f + phases[3]) * 0.4f,
                Mathf.Sin(id.x * 5.3f + phases[4]) * 0.6f + Mathf.Sin(id.y * 7.7f + phases[5]) * 0.4f);
        }
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        Vector3[] dirs =
        {
            Vector3.right, Vector3.left, Vector3.up,
            Vector3.down, Vector3.forward, Vector3.back,
        };
        // Each face is a 6 by 6 grid of vertices: 216 vertices and 300 triangles for the box.
        const int n = 5;
        foreach (Vector3 fn in dirs)
        {
            // Up and down faces take a different tangent, because Vector3.up would be parallel to
            // their normal.
            Vector3 tangent = Mathf.Abs(fn.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 bitangent = Vector3.Cross(fn, tangent);
            int start = verts.Count;
            for (int iy = 0; iy <= n; iy++)
            {
                for (int ix = 0; ix <= n; ix++)
                {
                    float u = ix * 2f / n - 1f;
                    float v = iy * 2f / n - 1f;
                    Vector3 flat = 0.5f * (fn + u * tangent + v * bitangent);
                    // Zero at the rim, so neighbouring faces share it and the box stays watertight.
                    Vector3 bulged = flat + fn * (0.5f * puff * (1 - u * u) * (1 - v * v));
                    // At the centre of a face the bulge is 0.5 * puff, which is 0.08 for the body.
                    // The wobble is taken at the flat point, so edge vertices of two faces move
                    // alike.
                    verts.Add(bulged + Wobble(0.5f * (fn + u * tangent + v * bitangent)));
                    uvs.Add(new Vector2((u + 1) * 0.5f, (v + 1) * 0.5f));
                }
            }
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    int a = start + j * (n + 1) + i;
                    int b = a + 1;
                    int d = a + n + 1;
                    int c = d + 1;
                    // Tangent and bitangent turn a different way on different faces. The winding
                    // is chosen from the moved vertices so that every triangle faces out.
                    bool inward = Vector3.Dot(Vector3.Cross(verts[d] - verts[a], verts[c] - verts[a]), fn) < 0;
                    if (!inward)
                    {
                        tris.AddRange(new[] { a, d, c, a, c, b });
                    }
                    else
                    {
                        tris.AddRange(new[] { a, c, d, a, b, c });
                    }
                }
            }
        }
        Mesh m = new Mesh();
        m.name = "goodtidings_roughbox";
        m.SetVertices(verts);
        m.SetUVs(0, uvs);
        m.SetTriangles(tris, 0);
        // Faces share no vertices, so the recalculated normals leave the box edges hard.
        m.RecalculateNormals();
        m.RecalculateBounds();
        return RoughMeshes[key] = m;
    }

    // The material one of the game's own prefabs uses, found by its name.
    private static Material Find(string prefab, string material)
    {
        GameObject p = ZNetScene.instance.GetPrefab(prefab);
        if (p == null)
        {
            return null;
        }
        foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material m in r.sharedMaterials)
            {
                if (m != null && m.name == material)
                {
                    return m;
                }
            }
        }
        return null;
    }

    internal static void Clear()
    {
        foreach (Mesh m in RoughMeshes.Values)
        {
            if (m)
            {
                // The stored materials are copies made in Harvest, so destroying them leaves the
                // game's own untouched.
                UnityEngine.Object.Destroy(m);
            }
        }
        RoughMeshes.Clear();
        foreach (Material m in Materials.Values)
        {
            if (m)
            {
                UnityEngine.Object.Destroy(m);
            }
        }
        Materials.Clear();
    }

    private static void Harvest()
    {
        // Earlier bags keep the meshes and copies they were built with: only the entries go, and
        // Clear destroys them all when the plugin unloads.
        Materials.Clear();
        Material leather = Find("SaddleLox", "testloxsaddle_m");
        Material iron = Find("iron_grate", "metalwall");
        // The lox saddle texture is cropped by scale and offset. The leather covers u 0.33 to 0.49
        // and v 0.84 to 0.94.
        if (leather)
        {
            // A leather patch cut out of the lox saddle's texture.
            Materials["Leather"] = new Material(leather)
            {
                mainTextureScale = new Vector2(0.16f, 0.1f),
                mainTextureOffset = new Vector2(0.33f, 0.84f),
            };
            // A darker patch of the same texture, standing in for the lining.
            Materials["Coal"] = new Material(leather)
            {
                mainTextureScale = new Vector2(0.11f, 0.16f),
                mainTextureOffset = new Vector2(0.06f, 0.12f),
            };
        }
        else
        {
            // Both stay null and are logged below.
            Materials["Leather"] = Materials["Coal"] = null;
        }
        Materials["Iron"] = iron ? new Material(iron) : null;
        foreach (string k in new List<string>(Materials.Keys))
        {
            if (Materials[k] == null)
            {
                Plugin.Log.LogWarning("Saddle bag: the game's material for " + k + " is missing");
                // If leather itself is missing, the entry stays null and the next Build harvests
                // again.
                Materials[k] = Materials["Leather"];
            }
        }
    }
}
