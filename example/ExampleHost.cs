// The loader's part, done here because MelonLoader and the game do not run outside the game: it
// loads the mod, builds a small scene with the host stand-ins and runs frames.
using System;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace NpcHealthBars.Example;

public static class ExampleHost
{
    public static void Main()
    {
        // Loading needs the NpcHealthBars assembly to carry MelonInfo, and the mod is initialised
        // before any camera or NPC exists.
        MelonMod mod = LoadMod(Assembly.Load(new AssemblyName("NpcHealthBars")));
        CreateCamera("Main Camera", new Vector3(0f, 1.6f, -5f)).gameObject.tag = "MainCamera";
        BehaviourBaseNav ford = CreatePuppetNpc("Ford", new Vector3(0f, 0f, 0f), 100f);
        BehaviourBaseNav skeleton = CreateBrainNpc("Skeleton", new Vector3(3f, 0f, 0f), 40f);
        // Crate has a behaviour but no health object and no brain; in the tests such an object
        // gets no bar.
        BehaviourBaseNav crate = CreateObject(null, "Crate", new Vector3(-3f, 0f, 0f)).AddComponent<BehaviourBaseNav>();
        mod.OnSceneWasLoaded(0, "ExampleScene");

        for (int frame = 1; frame <= 20; frame++)
        {
            RunFrame(mod, 0.1f);
            // The game's menu is not ready in the first frames.
            if (frame == 1)
                Page.Root = new Page("BoneMenu", Color.green);
            // After 1 s the skeleton drops from the 40 hp it started with to 10 hp, so its printed
            // fill differs from the start.
            if (frame == 10)
                skeleton.health.cur_hp = 10f;
        }

        // Only pages linked into the root, and the toggles on them, are printed.
        foreach (Page page in Page.Root.Elements.OfType<Page>())
        {
            foreach (BoolElement element in page.Elements.OfType<BoolElement>())
                Console.WriteLine("Menu: " + page.Name + " > " + element.Name + " = " + element.Value);
        }

        foreach (BehaviourBaseNav npc in new[] { ford, skeleton, crate })
        {
            Canvas bar = BarOver(npc.transform.position);
            Console.WriteLine(bar == null
                ? "Bar over " + npc.transform.root.name + ": none"
                : "Bar over " + npc.transform.root.name + ": at " + bar.transform.position + ", fill " + FillWidth(bar) + " of 216, colour " + Fill(bar).color);
        }

        mod.OnDeinitializeMelon();
    }

    /// <summary>
    /// Reads the mod type from the assembly's MelonInfo attribute, creates it with its
    /// parameterless constructor and initialises it; an assembly without the attribute fails with a
    /// null reference.
    /// </summary>
    public static MelonMod LoadMod(Assembly assembly)
    {
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.OnInitializeMelon();
        return mod;
    }

    /// <summary>
    /// The clock moves before the callbacks so both see the new time, and OnUpdate runs before
    /// OnLateUpdate, as in the engine's frame.
    /// </summary>
    public static void RunFrame(MelonMod mod, float seconds)
    {
        Time.unscaledTime += seconds;
        mod.OnUpdate();
        mod.OnLateUpdate();
    }

    public static Camera CreateCamera(string name, Vector3 position)
    {
        return CreateObject(null, name, position).AddComponent<Camera>();
    }

    // As the game builds one: the root holds the puppet rig and a brain, a child holds the
    // behaviour, and the rig's target body has a humanoid animator, a head bone and a skinned mesh.
    public static BehaviourBaseNav CreatePuppetNpc(string name, Vector3 position, float health)
    {
        GameObject root = CreateObject(null, name, position);
        PuppetMaster puppet = root.AddComponent<PuppetMaster>();
        BehaviourBaseNav behaviour = CreateBehaviour(root, health);
        behaviour.puppetMaster = puppet;
        root.AddComponent<AIBrain>().behaviour = behaviour;

        GameObject body = CreateObject(root.transform, "Body", position);
        puppet.targetRoot = body.transform;
        puppet.targetAnimator = body.AddComponent<Animator>();
        puppet.targetAnimator.SetBoneTransform(HumanBodyBones.Head, CreateObject(body.transform, "Head", position + Vector3.up * 1.6f).transform);
        SkinnedMeshRenderer mesh = CreateObject(body.transform, "Mesh", position).AddComponent<SkinnedMeshRenderer>();
        // Bounds centred 0.9 m up and 1.8 m tall put their top 1.8 m above the root; the hitbox
        // below is centred 1 m up and 2 m tall, so its top is 2 m up.
        mesh.bounds = new Bounds(position + Vector3.up * 0.9f, new Vector3(0.6f, 1.8f, 0.4f));
        return behaviour;
    }

    // An NPC with no puppet rig, whose brain holds the behaviour and whose hitbox gives its bounds.
    public static BehaviourBaseNav CreateBrainNpc(string name, Vector3 position, float health)
    {
        GameObject root = CreateObject(null, name, position);
        BehaviourBaseNav behaviour = CreateBehaviour(root, health);
        root.AddComponent<AIBrain>().behaviour = behaviour;
        Collider hitbox = CreateObject(root.transform, "Hitbox", position).AddComponent<Collider>();
        hitbox.bounds = new Bounds(position + Vector3.up, new Vector3(0.5f, 2f, 0.5f));
        return behaviour;
    }

    /// <summary>
    /// Ignores height: returns the first active canvas within 0.5 m of the point in both x and z,
    /// or null when none is that close.
    /// </summary>
    public static Canvas BarOver(Vector3 position)
    {
        return UnityEngine.Object.FindObjectsOfType<Canvas>().FirstOrDefault(bar =>
            Math.Abs(bar.transform.position.x - position.x) < 0.5f && Math.Abs(bar.transform.position.z - position.z) < 0.5f);
    }

    public static Image Fill(Canvas bar)
    {
        // Inactive children are searched too; with no image named HealthFill this throws.
        return bar.GetComponentsInChildren<Image>(true).First(image => image.gameObject.name == "HealthFill");
    }

    public static float FillWidth(Canvas bar)
    {
        return ((RectTransform)Fill(bar).transform).sizeDelta.x;
    }

    private static BehaviourBaseNav CreateBehaviour(GameObject root, float health)
    {
        // The behaviour sits on a child, not on the NPC root, and maxHitPoints is always 100
        // whatever the starting health, e.g. 40 of 100 for the skeleton.
        BehaviourBaseNav behaviour = CreateObject(root.transform, "Behaviour", root.transform.position).AddComponent<BehaviourBaseNav>();
        behaviour.health = new SubBehaviourHealth { cur_hp = health, maxHitPoints = 100f };
        return behaviour;
    }

    public static GameObject CreateObject(Transform parent, string name, Vector3 position)
    {
        GameObject created = new GameObject(name);
        // Parenting comes first, so the position given is in world space: a child placed at (3,
        // 1.6, 0) under a root at (3, 0, 0) stores a local offset of (0, 1.6, 0).
        created.transform.SetParent(parent, false);
        created.transform.position = position;
        return created;
    }
}
