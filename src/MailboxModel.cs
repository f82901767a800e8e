using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Mailbox;

// Builds the mailbox's look out of Unity primitives on the base prefab: a wooden post on a foot,
// a box with a rounded roof, iron bands, a door with a handle and a red flag on a pivot. The
// wood reuses the base prefab's material, door and flag are tinted copies of it, and the iron
// uses the Iron item's material when that prefab is found, else a grey tinted copy.
internal static class MailboxModel
{
    // the flag pivot that MailboxComponent turns
    public const string FlagPath = "mailbox_model/flag_pivot";

    // tints for the copied material
    private static readonly Color IronFallback = new Color(0.35f, 0.35f, 0.38f);
    private static readonly Color DoorColor = new Color(0.62f, 0.50f, 0.40f);
    private static readonly Color FlagColor = new Color(0.75f, 0.12f, 0.08f);

    public static void Apply(GameObject prefab)
    {
        // Read before RemoveBaseVisuals, which destroys the children holding this material.
        Material prototype = FirstMaterial(prefab);
        if (prototype == null)
        {
            Plugin.Log.LogError("Mailbox: base prefab has no material to reuse.");
            return;
        }
        // Falls back to a grey tint when the Iron prefab isn't in the cache or has no material.
        Material iron = ItemMaterial("Iron") ?? Tinted(prototype, IronFallback);
        Material door = Tinted(prototype, DoorColor);
        Material flagMat = Tinted(prototype, FlagColor);

        // throw out the base prefab's own visuals and colliders
        RemoveBaseVisuals(prefab);

        GameObject model = new GameObject("mailbox_model");
        model.transform.SetParent(prefab.transform, false);
        // The parts inherit this layer through Part, so the game treats them as a piece.
        model.layer = LayerMask.NameToLayer("piece");

        Mesh cube = PrimitiveMesh(PrimitiveType.Cube);
        Mesh cylinder = PrimitiveMesh(PrimitiveType.Cylinder); // a cylinder lying along the box for the roof
        Transform root = model.transform;

        // ---- the body: a post on a foot plate, the box on top with a rounded roof ----
        Part(root, "foot", cube, prototype, new Vector3(0.0f, 0.02f, 0.0f), new Vector3(0.26f, 0.04f, 0.26f));
        Part(root, "post", cube, prototype, new Vector3(0.0f, 0.50f, 0.0f), new Vector3(0.09f, 1.0f, 0.09f));
        Part(root, "box", cube, prototype, new Vector3(0.0f, 1.11f, 0.0f), new Vector3(0.28f, 0.22f, 0.46f));
        // The Unity cylinder is 1 wide and 2 tall, so this one is 0.28 across, matching the box
        // width, and lies 0.46 long, matching the box depth. Its upper half forms the roof.
        Part(root, "roof", cylinder, prototype, new Vector3(0.0f, 1.22f, 0.0f), new Vector3(0.28f, 0.23f, 0.28f), Quaternion.Euler(90f, 0f, 0f));

        // ---- iron bands around the box and roof, one near the front and one near the back ----
        for (int index = 0; index < 2; index++)
        {
            float z = index == 0 ? -0.15f : 0.15f;
            // 0.295 against the box's 0.28 makes each band stand 0.0075 proud on either side.
            Part(root, "band", cube, iron, new Vector3(0.0f, 1.11f, z), new Vector3(0.295f, 0.225f, 0.025f));
            // A y scale of 0.0125 gives a length of 0.025, matching the flat band's thickness.
            Part(root, "band_roof", cylinder, iron, new Vector3(0.0f, 1.22f, z), new Vector3(0.295f, 0.0125f, 0.295f), Quaternion.Euler(90f, 0f, 0f));
        }

        // the door on the front, a hair in front of the box so the faces don't flicker
        Part(root, "door", cube, door, new Vector3(0.0f, 1.13f, 0.233f), new Vector3(0.22f, 0.24f, 0.012f));
        Part(root, "handle", cube, iron, new Vector3(0.0f, 1.20f, 0.245f), new Vector3(0.06f, 0.015f, 0.02f));

        // ---- the flag on its pivot at the side of the box ----
        GameObject flagPivot = new GameObject("flag_pivot") { layer = model.layer };
        flagPivot.transform.SetParent(root, false);
        flagPivot.transform.localPosition = new Vector3(0.15f, 1.08f, -0.08f);
        // Starts at 90 degrees, the lowered state; MailboxComponent overwrites this rotation every
        // frame.
        flagPivot.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

        Part(flagPivot.transform, "flag_pole", cube, iron, new Vector3(0.01f, 0.12f, 0f), new Vector3(0.015f, 0.24f, 0.015f));
        Part(flagPivot.transform, "flag", cube, flagMat, new Vector3(0.01f, 0.20f, 0.06f), new Vector3(0.012f, 0.08f, 0.11f));

        // one box collider around the whole mailbox
        BoxCollider box = model.AddComponent<BoxCollider>();
        // Spans 0 to 1.36 in height; the roof's top is at 1.22 + 0.14 = 1.36.
        box.center = new Vector3(0.0f, 0.68f, 0.0f);
        box.size = new Vector3(0.34f, 1.36f, 0.5f);
        // WearNTear switches between these states; all point at the new model, with no wet or
        // fragment visuals
        WearNTear wearNTear = prefab.GetComponent<WearNTear>();
        if (wearNTear != null)
        {
            // One model for every state, so wear and damage never swap the visuals; the base
            // prefab's objects for these were destroyed above.
            wearNTear.m_new = model;
            wearNTear.m_worn = model;
            wearNTear.m_broken = model;
            wearNTear.m_wet = null;
            wearNTear.m_fragmentRoots = null;
        }
    }

    private static void RemoveBaseVisuals(GameObject prefab)
    {
        List<GameObject> children = new List<GameObject>();
        // Collected first, so destroying doesn't change the child list while it is being walked.
        foreach (Transform child in prefab.transform)
        {
            children.Add(child.gameObject);
        }
        foreach (GameObject child in children)
        {
            Object.DestroyImmediate(child);
        }
        foreach (LODGroup lodGroup in prefab.GetComponents<LODGroup>())
        {
            Object.DestroyImmediate(lodGroup);
        }
        foreach (Renderer renderer in prefab.GetComponents<Renderer>())
        {
            Object.DestroyImmediate(renderer);
        }
        foreach (MeshFilter meshFilter in prefab.GetComponents<MeshFilter>())
        {
            Object.DestroyImmediate(meshFilter);
        }
        foreach (Collider collider in prefab.GetComponents<Collider>())
        {
            Object.DestroyImmediate(collider);
        }
    }

    private static GameObject Part(Transform parent, string name, Mesh mesh, Material material, Vector3 position, Vector3 scale, Quaternion? rotation = null)
    {
        GameObject part = new GameObject(name) { layer = parent.gameObject.layer };
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localRotation = rotation ?? Quaternion.identity;
        part.transform.localScale = scale;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }

    // borrows the mesh of a built-in Unity primitive; the temporary object is thrown out
    private static Mesh PrimitiveMesh(PrimitiveType type)
    {
        GameObject primitive = GameObject.CreatePrimitive(type);
        Mesh mesh = primitive.GetComponent<MeshFilter>().sharedMesh;
        // The mesh is a shared built-in asset and survives the destroyed object.
        Object.DestroyImmediate(primitive);
        return mesh;
    }

    private static Material FirstMaterial(GameObject go)
    {
        MeshRenderer[] renderers = go.GetComponentsInChildren<MeshRenderer>(true);
        foreach (MeshRenderer renderer in renderers)
        {
            if (renderer.sharedMaterial != null)
            {
                return renderer.sharedMaterial;
            }
        }
        return null;
    }

    private static Material ItemMaterial(string itemPrefab)
    {
        GameObject go = PrefabManager.Cache.GetPrefab<GameObject>(itemPrefab);
        return go != null ? FirstMaterial(go) : null;
    }

    private static Material Tinted(Material source, Color color)
    {
        // A copy, so the tint doesn't change the shared prototype material.
        Material material = new Material(source);
        material.name = source.name + "_mailbox";
        if (material.HasProperty("_Color"))
        {
            material.color = color;
        }
        return material;
    }
}
