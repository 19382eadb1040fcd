// Stands in for the game's content (its prefabs, items, materials and the main scene objects),
// made from small generated meshes and textures. Not part of the game's API: the host's way in.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static class GameContent
{
    /// "_GameMain": ObjectDB, ZNetScene and Game (then ZoneSystem and MessageHud), made inactive;
    /// the host wakes them with SetActive(true).
    public static GameObject Main { get; private set; }
    public static GameObject Hammer => Prefab("Hammer");

    private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    private static Transform _root;
    private static Shader _lit, _additive;
    private static Material _sparks;

    public static GameObject Prefab(string name) => Prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    /// Builds everything once per process; later calls do nothing.
    public static void Load()
    {
        if (Main != null) return;
        GameObject root = new GameObject("_GameContent");
        root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(root);
        _root = root.transform;
        ZDOMan.instance = new ZDOMan();

        (string, ShaderPropertyType)[] lit =
        {
            ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture),
            ("_EmissionMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
            ("_EmissiveMaskTex", ShaderPropertyType.Texture), ("_Glossiness", ShaderPropertyType.Range),
        };
        _lit = new Shader("Custom/Piece", lit);
        Shader ygg = new Shader("Custom/Yggdrasil_root", lit);
        _additive = new Shader("Legacy Shaders/Particles/Additive", ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        _sparks = new Material(_additive) { name = "portal_sparks", mainTexture = Tex("spark", 16, (x, y) => Color.white * Mathf.Clamp01(1f - new Vector2(x - 7.5f, y - 7.5f).magnitude / 8f)) };
        _sparks.SetColor("_TintColor", new Color(1f, 0.55f, 0.2f));

        Mesh lump = Ball("lump", new Vector3(0.3f, 0.2f, 0.3f)), log = Ball("log", new Vector3(0.25f, 0.25f, 1f));
        Mesh bar = Ball("bar", new Vector3(0.4f, 0.1f, 0.15f)), chest = Ball("chest", new Vector3(0.6f, 0.45f, 0.4f));
        foreach (string wood in new[] { "Wood", "RoundLog", "ElderBark", "FineWood", "YggdrasilWood" })
            Simple(wood, true, log, new Color(0.55f, 0.4f, 0.25f));
        foreach (string thing in new[] { "SurtlingCore", "WitheredBone", "FreezeGland", "Eitr", "Sap", "QueenDrop" })
            Simple(thing, true, lump, Color.HSVToRGB(thing.Length / 12f % 1f, 0.6f, 0.8f));
        Simple("Tar", true, lump, new Color(0.05f, 0.04f, 0.03f));
        Simple("Mandible", true, Ball("mandible", new Vector3(0.1f, 0.12f, 0.6f)), new Color(0.3f, 0.25f, 0.2f));
        Model(Item("GreydwarfEye", true).transform, "model", lump, Mat("greydwarf_bark", new Color(0.4f, 0.35f, 0.25f)));
        foreach (string ore in new[] { "CopperOre", "Copper", "CopperScrap", "TinOre", "Tin", "Bronze", "BronzeScrap", "IronScrap", "IronOre",
                                       "Iron", "SilverOre", "Silver", "DragonEgg", "BlackMetalScrap", "BlackMetal", "MechanicalSpring", "DvergrNeedle" })
            Simple(ore, false, bar, new Color(0.6f, 0.5f, 0.4f));
        for (int i = 1; i <= 3; i++) Simple("chest_hildir" + i, false, chest, new Color(0.7f, 0.5f, 0.2f));
        foreach (string trophy in new[] { "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophySkeleton",
                                          "TrophySeeker", "TrophySeekerBrute", "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman" })
            Trophy(trophy);

        GameObject seed = Item("AncientSeed", true);
        Model(seed.transform, "model", lump, Mat("ancientseed", new Color(0.45f, 0.55f, 0.3f)));
        Sparks(seed, new Color(0.6f, 1f, 0.4f), new Color(1f, 0.9f, 0.5f));

        Scenery("SwampTree1", Post("trunk", 0.3f, 4f), Mat("swamptree_bark", new Color(0.4f, 0.4f, 0.3f)));
        Scenery("Pinetree_01_Stub", Post("stub", 0.3f, 1f), Mat("Pinetree_bark3", new Color(0.45f, 0.3f, 0.2f)));
        Scenery("Birch1", Post("trunk", 0.2f, 5f), Mat("birch_bark", new Color(0.9f, 0.88f, 0.85f)));
        Scenery("YggdrasilRoot", Post("root", 0.8f, 3f), Mat("yggdrasil_root", new Color(0.5f, 0.5f, 0.6f), ygg));
        Scenery("caverock_ice_stalagtite", Ball("icicle", new Vector3(0.3f, 1.5f, 0.3f)), Mat("ice", new Color(0.75f, 0.9f, 1f)));
        Scenery("Ice_ship_7", Ball("iceblock", new Vector3(2f, 1f, 1f)), Mat("ice_ship", new Color(0.7f, 0.85f, 1f)));
        Scenery("YggaShoot_small1", Ball("shoot", new Vector3(0.3f, 1.2f, 0.3f)), Mat("yggashoot", new Color(0.4f, 0.5f, 0.8f)));

        GameObject workbench = Placeable("piece_workbench", "$piece_workbench", Post("bench", 1f, 1f, 4), ("Wood", 10));
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        GameObject portal = Portal(workbench.GetComponent<CraftingStation>());
        GameObject wall = Placeable("woodwall", "$piece_woodwall", Post("wall", 1f, 2f, 4), ("Wood", 2));
        wall.GetComponent<Piece>().m_craftingStation = workbench.GetComponent<CraftingStation>();

        PieceTable table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        table.transform.SetParent(_root, false);
        table.m_pieces.AddRange(new[] { workbench, portal, wall });
        GameObject hammer = Item("Hammer", true);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        Model(hammer.transform, "model", Ball("hammer", new Vector3(0.2f, 0.8f, 0.2f)), Mat("hammer", new Color(0.5f, 0.4f, 0.3f)));

        Main = new GameObject("_GameMain");
        Main.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Main);
        ObjectDB db = Main.AddComponent<ObjectDB>();
        Main.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs.Values);
        Main.AddComponent<Game>();
        Main.AddComponent<ZoneSystem>();
        Main.AddComponent<MessageHud>();
        foreach (GameObject prefab in Prefabs.Values)
            if (prefab.GetComponent<ItemDrop>() != null) db.m_items.Add(prefab);
    }

    /// The wooden portal: frame "New/small_portal" round the ring, a standing glow, the
    /// target-found effect and the connected effects.
    private static GameObject Portal(CraftingStation workbench)
    {
        GameObject portal = Placeable("portal_wood", "$piece_portal", null, ("FineWood", 20), ("GreydwarfEye", 10), ("SurtlingCore", 2));
        Piece piece = portal.GetComponent<Piece>();
        piece.m_craftingStation = workbench;
        piece.m_icon = Sprite.Create(Tex("portal_wood_icon", 32, (x, y) =>
        {
            float r = new Vector2(x - 15.5f, y - 15.5f).magnitude;
            return r > 9f && r < 14f ? new Color(0.5f, 0.35f, 0.2f) : Color.clear;
        }), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        piece.m_icon.name = "portal_wood_icon";

        Material frame = Mat("portal_wood_frame", new Color(0.6f, 0.45f, 0.3f));
        frame.SetTexture("_EmissionMap", Tex("portal_marks", 64, (x, y) =>
        {
            int cx = x % 16, cy = y % 16, slant = (x / 16 + y / 16) % 2 == 0 ? 4 : 12;
            return cy > 2 && cy < 13 && (cx == 8 || (cx - cy + 16) % 16 == slant) ? Color.white : Color.black;
        }));
        frame.SetTexture("_EmissiveMaskTex", Tex("portal_mask", 8, (x, y) => Color.white));
        frame.SetTexture("_BumpMap", Tex("portal_bump", 8, (x, y) => new Color(0.5f, 0.5f, 1f)));
        frame.SetFloat("_Glossiness", 0.2f);
        frame.EnableKeyword("_EMISSION");

        TeleportWorld world = portal.AddComponent<TeleportWorld>();
        Transform model = Child("New", portal.transform).transform;
        // The ring: centre (0, 1.45), beams from 1.3 to 1.7 out, the bottom flattened onto the ground.
        world.m_model = Model(model, "small_portal", Grid("portal_frame", 32, 8, (u, v) =>
        {
            float a = u * 2f * Mathf.PI, b = v * 2f * Mathf.PI, r = 1.5f + 0.2f * Mathf.Cos(b);
            return new Vector3(Mathf.Cos(a) * r, Mathf.Max(0f, 1.45f + Mathf.Sin(a) * r), 0.15f * Mathf.Sin(b));
        }), frame).GetComponent<MeshRenderer>();
        Sparks(Child("standing_effect", model), new Color(1f, 0.4f, 0.1f), new Color(1f, 0.75f, 0.3f));

        world.m_target_found = Sparks(Child("TargetFound", portal.transform), new Color(1f, 0.35f, 0.05f), new Color(1f, 0.8f, 0.35f));
        world.m_target_found.transform.localPosition = new Vector3(0f, 1.45f, 0f);
        world.m_target_found.SetActive(false);
        world.m_colorTargetfound = new Color(1f, 0.5f, 0.15f) * 2f;

        GameObject fx = Sparks(Child("vfx_portal_connected", _root), new Color(1f, 0.5f, 0.1f), new Color(1f, 0.9f, 0.5f));
        GameObject sfx = Child("sfx_portal_connected", _root);
        sfx.AddComponent<ZNetView>();
        Prefabs[fx.name] = fx;
        Prefabs[sfx.name] = sfx;
        world.m_connected.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx }, new EffectList.EffectData { m_prefab = sfx } };
        return portal;
    }

    private static GameObject Placeable(string name, string token, Mesh mesh, params (string item, int amount)[] resources)
    {
        GameObject go = Child(name, _root);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_resources = Array.ConvertAll(resources, r => new Piece.Requirement { m_resItem = Prefab(r.item).GetComponent<ItemDrop>(), m_amount = r.amount });
        go.AddComponent<ZNetView>();
        if (mesh != null) Model(go.transform, "model", mesh, Mat(name, new Color(0.6f, 0.45f, 0.3f)));
        return Prefabs[name] = go;
    }

    private static GameObject Item(string name, bool teleportable)
    {
        GameObject go = Child(name, _root);
        ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        data.m_shared.m_teleportable = teleportable;
        data.m_dropPrefab = go;
        return Prefabs[name] = go;
    }

    private static void Simple(string name, bool teleportable, Mesh mesh, Color colour) =>
        Model(Item(name, teleportable).transform, "model", mesh, Mat(name.ToLowerInvariant(), colour));

    /// A trophy: "attach" holding the "model", its "head" and the eyes (an "eye..." material).
    private static void Trophy(string name)
    {
        Transform attach = Child("attach", Item(name, true).transform).transform;
        Color colour = Color.HSVToRGB(name.Length * 0.07f % 1f, 0.4f, 0.6f);
        Model(attach, "model", Ball("trophy", new Vector3(0.5f, 0.3f, 0.5f)), Mat(name.ToLowerInvariant(), colour));
        Material head = Mat(name.ToLowerInvariant() + "_head", colour);
        head.SetColor("_EmissionColor", new Color(0.3f, 0.8f, 0.3f));
        Model(attach, "head", Ball("trophy_head", new Vector3(0.35f, 0.4f, 0.35f)), head).transform.localPosition = new Vector3(0f, 0.3f, 0f);
        Material eye = Mat("eye_" + name.ToLowerInvariant(), Color.white);
        eye.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.2f));
        Model(attach, "eyes", Ball("trophy_eyes", new Vector3(0.25f, 0.06f, 0.06f)), eye).transform.localPosition = new Vector3(0f, 0.35f, 0.17f);
    }

    private static void Scenery(string name, Mesh mesh, Material material) =>
        Model((Prefabs[name] = Child(name, _root)).transform, "model", mesh, material);

    /// A warm two-colour emitter with a light child.
    private static GameObject Sparks(GameObject go, Color from, Color to)
    {
        ParticleSystem.MainModule main = go.AddComponent<ParticleSystem>().main;
        main.startColor = new ParticleSystem.MinMaxGradient(from, to);
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = _sparks;
        Light light = Child("Point light", go.transform).AddComponent<Light>();
        light.color = to;
        light.intensity = 1.5f;
        light.range = 4f;
        return go;
    }

    private static GameObject Child(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static GameObject Model(Transform parent, string name, Mesh mesh, Material material)
    {
        GameObject go = Child(name, parent);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    /// A lit material with its own grain texture in its colour.
    private static Material Mat(string name, Color colour, Shader shader = null) => new Material(shader ?? _lit)
    {
        name = name,
        mainTexture = Tex(name + "_d", 32, (x, y) => Color.Lerp(colour, Color.Lerp(colour, Color.black, 0.5f), Mathf.PerlinNoise(x * 0.35f, y * 0.06f))),
    };

    private static Texture2D Tex(string name, int size, Func<int, int, Color> at)
    {
        Texture2D texture = new Texture2D(size, size) { name = name };
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) pixels[y * size + x] = at(x, y);
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    /// A surface from a (u, v) grid with UVs, normals and bounds.
    private static Mesh Grid(string name, int nu, int nv, Func<float, float, Vector3> at)
    {
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> triangles = new List<int>();
        for (int j = 0; j <= nv; j++)
            for (int i = 0; i <= nu; i++)
            {
                vertices.Add(at((float)i / nu, (float)j / nv));
                uv.Add(new Vector2((float)i / nu, (float)j / nv));
            }
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++)
            {
                int a = j * (nu + 1) + i, b = a + nu + 1;
                triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
        Mesh mesh = new Mesh { name = name, vertices = vertices.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// An ellipsoid of the given size round its centre.
    private static Mesh Ball(string name, Vector3 size) => Grid(name, 12, 8, (u, v) => Vector3.Scale(size * 0.5f,
        new Vector3(Mathf.Sin(v * Mathf.PI) * Mathf.Cos(u * 2f * Mathf.PI), -Mathf.Cos(v * Mathf.PI), Mathf.Sin(v * Mathf.PI) * Mathf.Sin(u * 2f * Mathf.PI))));

    /// An upright prism (a box with 4 sides) standing on its base.
    private static Mesh Post(string name, float radius, float height, int sides = 12) => Grid(name, sides, 1, (u, v) =>
        new Vector3(radius * Mathf.Cos(u * 2f * Mathf.PI + Mathf.PI / 4f), v * height, radius * Mathf.Sin(u * 2f * Mathf.PI + Mathf.PI / 4f)));
}
