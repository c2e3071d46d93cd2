/*
 * Draws a world-space health bar above each active NPC and keeps it positioned, facing the view
 * camera and coloured by the NPC's current health. OnUpdate builds a one-time BoneMenu toggle and
 * runs a scene scan every half second. The scan (RefreshNpcList) creates bars through
 * TryAddHealthBar and CreateBar and replaces the set of live behaviour IDs. OnLateUpdate reads
 * that set to drop stale bars, then moves, turns and refills every remaining bar each frame.
 * Turning the feature off, loading a scene or unloading the mod destroys all bar objects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(NpcHealthBars.NpcHealthBarsMod), "NPC Health Bars", "1.0.0.0", "Example Author")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace NpcHealthBars;

public class NpcHealthBarsMod : MelonMod
{
    #region Fields

    /// <summary>
    /// Persisted on/off setting; _enabled mirrors it so per-frame checks don't read the preference
    /// entry.
    /// </summary>
    private MelonPreferences_Entry<bool> _enabledPreference;
    private bool _enabled;
    private bool _menuBuilt;
    /// <summary>
    /// Unscaled time at which the next scan may run; setting it to 0 forces a scan on the next
    /// OnUpdate.
    /// </summary>
    private float _nextScan;
    private Camera _viewCamera;
    /// <summary>
    /// These flags are set once and never reset here, so the first-scan summary and the
    /// missing-camera warning are each logged at most once per session.
    /// </summary>
    private bool _hasLoggedFirstScan;
    private bool _hasLoggedMissingCamera;

    /// <summary>
    /// One entry per NPC root; FindTracked keeps roots unique.
    /// </summary>
    private readonly List<TrackedBar> _bars = new List<TrackedBar>();
    /// <summary>
    /// Instance IDs of behaviours found active by the latest scan. RefreshNpcList replaces the
    /// whole set, and OnLateUpdate removes any bar whose ID is not in it.
    /// </summary>
    private HashSet<int> _activeBehaviourIds = new HashSet<int>();

    #endregion

    #region Main

    public override void OnInitializeMelon()
    {
        // The category and entry load any saved value, so _enabled starts from the stored setting
        // and defaults to true.
        MelonPreferences_Category category = MelonPreferences.CreateCategory("NpcHealthBars");
        _enabledPreference = category.CreateEntry("Enabled", true);
        _enabled = _enabledPreference.Value;
        LoggerInstance.Msg("NPC Health Bars loaded.");
    }

    public override void OnUpdate()
    {
        // BoneMenu's root page may not exist yet when the mod initializes, so building the menu is
        // retried every frame until it succeeds once.
        if (!_menuBuilt && Page.Root != null)
        {
            Page.Root.CreatePage("NPC Health Bars", Color.green, 0, true)
                .CreateBool("Show Health Bars", Color.green, _enabled, SetEnabled);
            _menuBuilt = true;
        }

        // Clearing on every disabled frame is cheap once the list is empty and catches any bars
        // created before the flag changed.
        if (!_enabled)
        {
            ClearTrackedBars();
            return;
        }

        // Unscaled time keeps the half-second scan interval running when the game's time scale is
        // slowed or paused.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 0.5f;
            RefreshNpcList();
        }
    }

    /// <summary>
    /// Runs after the frame's updates, so bars follow NPC positions that were already moved this
    /// frame.
    /// </summary>
    public override void OnLateUpdate()
    {
        if (!_enabled)
        {
            ClearTrackedBars();
            return;
        }

        // CreateBar puts every bar on layer 5, so the first bar's layer stands for all of them.
        // With no bars the value is -1, and CameraSeesLayer accepts any camera for a negative
        // layer.
        int barLayer = _bars.Count > 0 && _bars[0] != null && _bars[0].BarRoot != null ? _bars[0].BarRoot.gameObject.layer : -1;
        // The cached camera is searched again only when it is gone, disabled, inactive or culls
        // the bar layer, which avoids scanning all cameras each frame.
        if (_viewCamera == null || !_viewCamera.enabled || !_viewCamera.gameObject.activeInHierarchy || !CameraSeesLayer(_viewCamera, barLayer))
            _viewCamera = FindViewCamera(barLayer);

        if (_viewCamera == null && !_hasLoggedMissingCamera)
        {
            LoggerInstance.Warning("No active Unity view camera was found; health bars cannot be positioned until a camera is available.");
            _hasLoggedMissingCamera = true;
        }

        // Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = _bars.Count - 1; i >= 0; i--)
        {
            TrackedBar tracked = _bars[i];
            // Repeats the scan's pruning between scans, so an NPC that is disabled or destroyed
            // loses its bar within a frame instead of within half a second.
            if (!IsTrackedNpcActive(tracked) || !_activeBehaviourIds.Contains(tracked.BehaviourInstanceId))
            {
                DestroyTrackedBar(tracked);
                _bars.RemoveAt(i);
                continue;
            }

            // A bar object destroyed outside this code leaves a Unity-null BarRoot. The entry is
            // dropped without a Destroy call.
            if (tracked.BarRoot == null)
            {
                _bars.RemoveAt(i);
                continue;
            }

            tracked.BarPosition = GetBarPosition(tracked);
            tracked.BarRoot.position = tracked.BarPosition;
            // Reapplying the scale each frame keeps the 220-unit canvas at about 0.66 m wide in
            // world space.
            tracked.BarRoot.localScale = Vector3.one * 0.003f;

            if (_viewCamera != null)
            {
                if (tracked.Canvas != null)
                    tracked.Canvas.worldCamera = _viewCamera;

                Vector3 toCamera = _viewCamera.transform.position - tracked.BarPosition;
                // Skips turning when the camera is within about 3 cm of the bar, where
                // LookRotation would get a near-zero direction.
                if (toCamera.sqrMagnitude > 0.001f)
                    tracked.BarRoot.rotation = Quaternion.LookRotation(toCamera.normalized, Vector3.up);
            }

            float maximum = tracked.MaximumHealth;
            float current = tracked.Health != null ? tracked.Health.cur_hp : 0f;
            // A zero or negative maximum shows an empty bar instead of dividing by zero. Example:
            // maximum 100 and current 45 give 0.45.
            float fraction = maximum > 0f ? Mathf.Clamp01(current / maximum) : 0f;

            if (tracked.FillImage != null)
            {
                // Above 60% the fill is green, above 30% amber, and otherwise red; 0.45 is amber.
                tracked.FillImage.color = fraction > 0.6f
                    ? new Color(0.18f, 0.92f, 0.25f)
                    : fraction > 0.3f
                        ? new Color(1f, 0.76f, 0.1f)
                        : new Color(0.95f, 0.12f, 0.12f);

                if (tracked.FillRect != null)
                    tracked.FillRect.sizeDelta = new Vector2(216f * fraction, -4f);
            }

            // LastLoggedHealth starts as NaN, so each bar logs once on its first frame and again
            // whenever health moves by more than 0.01.
            if (float.IsNaN(tracked.LastLoggedHealth) || Mathf.Abs(current - tracked.LastLoggedHealth) > 0.01f)
            {
                LoggerInstance.Msg("NPC health value for " + tracked.NpcRoot.name + ": current=" + current + ", displayFull=" + maximum + ", engineMax=" + ReadMaximumHealth(tracked.Health));
                tracked.LastLoggedHealth = current;
            }
        }
    }

    /// <summary>
    /// Bars from the previous scene are destroyed, and the zeroed scan time makes the new scene's
    /// NPCs get picked up on the next update.
    /// </summary>
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        ClearTrackedBars();
        _nextScan = 0f;
    }

    public override void OnDeinitializeMelon()
    {
        ClearTrackedBars();
    }

    #endregion

    #region Camera

    /// <summary>
    /// Picks cameras in priority order: a stereo camera that renders the bar layer, then
    /// Camera.main, then Camera.current, then any camera that renders the layer. After that it
    /// falls back to main or current even if they cull the layer, and returns null only when none
    /// of them is usable.
    /// </summary>
    private Camera FindViewCamera(int layer)
    {
        Camera[] cameras = Camera.allCameras;

        foreach (Camera camera in cameras)
        {
            if (IsUsableCamera(camera) && camera.stereoEnabled && CameraSeesLayer(camera, layer))
                return camera;
        }

        Camera mainCamera = Camera.main;
        if (IsUsableCamera(mainCamera) && CameraSeesLayer(mainCamera, layer))
            return mainCamera;

        Camera currentCamera = Camera.current;
        if (IsUsableCamera(currentCamera) && CameraSeesLayer(currentCamera, layer))
            return currentCamera;

        foreach (Camera camera in cameras)
        {
            if (IsUsableCamera(camera) && CameraSeesLayer(camera, layer))
                return camera;
        }

        if (IsUsableCamera(mainCamera))
            return mainCamera;

        return IsUsableCamera(currentCamera) ? currentCamera : null;
    }

    private bool CameraSeesLayer(Camera camera, int layer)
    {
        // Tests the layer's bit in the culling mask; layer 5 checks bit value 32. A negative layer
        // means "no bars yet" and always passes.
        return layer < 0 || (camera != null && (camera.cullingMask & (1 << layer)) != 0);
    }

    private bool IsUsableCamera(Camera camera)
    {
        return camera != null && camera.enabled && camera.gameObject.activeInHierarchy;
    }

    #endregion

    #region Bars

    /// <summary>
    /// Finds the world point above the NPC where the bar is placed. It tries combined renderer and
    /// collider bounds first, then the head bone, and finally a fixed height above the anchor.
    /// </summary>
    private Vector3 GetBarPosition(TrackedBar tracked)
    {
        Transform anchor = tracked.TargetRoot != null ? tracked.TargetRoot : tracked.VisualRoot;
        if (anchor == null && tracked.NpcRoot != null)
            anchor = tracked.NpcRoot.transform;
        if (anchor == null)
            return Vector3.zero;

        Vector3 basePosition = anchor.position;
        // Any candidate point must stay below 6 m above the anchor, which rejects bounds or bones
        // that belong to something far larger.
        float topLimit = basePosition.y + 6f;
        float height = Mathf.Clamp(tracked.Height, 1.8f, 3.5f);

        // Bounds are used only when they look like one standing body: between 0.7 and 6.5 m tall,
        // under 4 m wide on x and z, with a top at least 0.8 m above the anchor. Example: anchor
        // at y 0 and bounds top at 1.9 put the bar at y 2.08.
        bool boundsUsable = TryGetBounds(tracked.Renderers, tracked.Colliders, out Bounds bounds)
            && bounds.size.y > 0.7f && bounds.size.y < 6.5f
            && bounds.size.x < 4f && bounds.size.z < 4f
            && bounds.max.y > basePosition.y + 0.8f && bounds.max.y < topLimit;
        if (boundsUsable)
            return new Vector3(bounds.center.x, bounds.max.y + 0.18f, bounds.center.z);

        if (tracked.HeadAnchor != null)
        {
            // Raising the point 0.22 m above the head bone keeps the bar clear of the head itself.
            // It is used only when the result is more than 0.7 m above the anchor.
            Vector3 headPosition = tracked.HeadAnchor.position + Vector3.up * 0.22f;
            if (headPosition.y > basePosition.y + 0.7f && headPosition.y < topLimit)
                return headPosition;
        }

        // The last fallback uses the stored height clamped to 1.8 to 3.5 m, so an anchor at y 0
        // with height 2.1 gives y 2.1.
        return basePosition + Vector3.up * height;
    }

    /// <summary>
    /// Callback for the BoneMenu toggle. It saves the choice right away so it carries over to later
    /// sessions.
    /// </summary>
    private void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        _enabledPreference.Value = enabled;
        MelonPreferences.Save();

        if (enabled)
        {
            // Turning the feature on forces an immediate scan instead of waiting up to half a
            // second.
            _nextScan = 0f;
            return;
        }

        ClearTrackedBars();
    }

    private bool IsTrackedNpcActive(TrackedBar tracked)
    {
        // Unity's overloaded null check also treats destroyed objects as null, so a destroyed NPC
        // part counts as inactive.
        if (tracked == null || tracked.NpcRoot == null || tracked.Behaviour == null || tracked.Health == null || tracked.VisualRoot == null)
            return false;

        return tracked.NpcRoot.activeInHierarchy && tracked.Behaviour.enabled && tracked.Behaviour.gameObject.activeInHierarchy;
    }

    private void DestroyTrackedBar(TrackedBar tracked)
    {
        if (tracked != null && tracked.BarRoot != null)
            UnityEngine.Object.Destroy(tracked.BarRoot.gameObject);
    }

    private void ClearTrackedBars()
    {
        foreach (TrackedBar tracked in _bars)
        {
            if (tracked != null && tracked.BarRoot != null)
                UnityEngine.Object.Destroy(tracked.BarRoot.gameObject);
        }
        _bars.Clear();
    }

    /// <summary>
    /// Linear search by NPC root. It stops the same NPC from getting a second bar when the three
    /// scans in RefreshNpcList reach it through different components.
    /// </summary>
    private TrackedBar FindTracked(GameObject npcRoot)
    {
        foreach (TrackedBar tracked in _bars)
        {
            if (tracked != null && tracked.NpcRoot == npcRoot)
                return tracked;
        }
        return null;
    }

    #endregion

    #region Scan

    private void RefreshNpcList()
    {
        if (!_enabled)
            return;

        try
        {
            // NPCs are gathered three ways: by navigation behaviour directly, through AI brains,
            // and through PuppetMaster rigs. Duplicates are collapsed by FindTracked inside
            // TryAddHealthBar.
            BehaviourBaseNav[] behaviours = UnityEngine.Object.FindObjectsOfType<BehaviourBaseNav>();
            AIBrain[] brains = UnityEngine.Object.FindObjectsOfType<AIBrain>();
            PuppetMaster[] puppets = UnityEngine.Object.FindObjectsOfType<PuppetMaster>();
            HashSet<int> activeIds = new HashSet<int>();

            foreach (BehaviourBaseNav behaviour in behaviours)
            {
                if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                    activeIds.Add(behaviour.GetInstanceID());
                // Called even when the behaviour is null or inactive; TryAddHealthBar does its own
                // null check, and inactive ones get pruned below.
                TryAddHealthBar(behaviour);
            }

            foreach (AIBrain brain in brains)
            {
                if (brain != null && brain.behaviour != null)
                {
                    if (brain.behaviour.gameObject.activeInHierarchy)
                        activeIds.Add(brain.behaviour.GetInstanceID());
                    TryAddHealthBar(brain.behaviour);
                }
            }

            foreach (PuppetMaster puppet in puppets)
            {
                if (puppet == null)
                    continue;

                // A PuppetMaster may sit below or above its behaviour in the hierarchy, so parents
                // are searched first and then children, including inactive ones.
                BehaviourBaseNav behaviour = puppet.GetComponentInParent<BehaviourBaseNav>();
                if (behaviour == null)
                    behaviour = puppet.GetComponentInChildren<BehaviourBaseNav>(true);

                if (behaviour != null)
                {
                    if (behaviour.gameObject.activeInHierarchy)
                        activeIds.Add(behaviour.GetInstanceID());
                    TryAddHealthBar(behaviour);
                }
            }

            // Replaced only after all three searches finish, so OnLateUpdate never sees a partly
            // filled set.
            _activeBehaviourIds = activeIds;

            // Prunes bars whose NPC became inactive or whose behaviour was not seen by this scan.
            // Walking backwards keeps the indices valid.
            for (int i = _bars.Count - 1; i >= 0; i--)
            {
                TrackedBar tracked = _bars[i];
                if (!IsTrackedNpcActive(tracked) || !_activeBehaviourIds.Contains(tracked.BehaviourInstanceId))
                {
                    DestroyTrackedBar(tracked);
                    _bars.RemoveAt(i);
                }
            }

            if (!_hasLoggedFirstScan)
            {
                // Logged after pruning, so the bar count reflects the bars that stay after the
                // first scan.
                LoggerInstance.Msg("NPC scan found " + behaviours.Length + " behaviors, " + brains.Length + " AI brains, " + puppets.Length + " puppet rigs; showing " + _bars.Count + " bars.");
                _hasLoggedFirstScan = true;
            }
        }
        catch (Exception ex)
        {
            // Any failure ends this scan but keeps the existing bars; the next scan runs half a
            // second later.
            LoggerInstance.Warning("NPC health bar scan failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Collects everything needed to place a bar for one behaviour, then creates and registers it.
    /// It returns early when the behaviour has no health component or its NPC root already has a
    /// bar.
    /// </summary>
    private void TryAddHealthBar(BehaviourBaseNav behaviour)
    {
        if (!_enabled || behaviour == null)
            return;

        SubBehaviourHealth health = behaviour.health;
        if (health == null)
            return;

        PuppetMaster puppetMaster = behaviour.puppetMaster;
        // The PuppetMaster object identifies the NPC when there is one. Otherwise the behaviour's
        // topmost transform is used.
        GameObject npcRoot = puppetMaster != null ? puppetMaster.gameObject : behaviour.transform.root.gameObject;
        if (npcRoot == null || FindTracked(npcRoot) != null)
            return;

        Transform targetRoot = puppetMaster != null ? puppetMaster.targetRoot : null;
        Animator animator = puppetMaster != null ? puppetMaster.targetAnimator : null;
        // Animator search order: the PuppetMaster's target animator, then inside targetRoot, then
        // anywhere under the NPC root, then under the behaviour.
        if (animator == null && targetRoot != null)
            animator = targetRoot.GetComponentInChildren<Animator>(true);
        if (animator == null)
        {
            animator = npcRoot.GetComponentInChildren<Animator>(true);
            if (animator == null)
                animator = behaviour.GetComponentInChildren<Animator>(true);
        }

        // targetRoot always ends up non-null, falling back to the animator and then the behaviour.
        // The position reads below rely on this.
        if (targetRoot == null && animator != null)
            targetRoot = animator.transform;
        if (targetRoot == null)
            targetRoot = behaviour.transform;

        Transform visualRoot = targetRoot;
        Transform headAnchor = null;
        if (animator != null && animator.isHuman)
        {
            try
            {
                // A failure here is swallowed and leaves headAnchor null, so GetBarPosition skips
                // the head step.
                headAnchor = animator.GetBoneTransform(HumanBodyBones.Head);
            }
            catch
            {
            }
        }

        // Renderers are merged from several roots that may overlap. AddRenderers skips any already
        // listed, and the nearby-skinned pass then adds body meshes that sit outside these
        // hierarchies.
        List<Renderer> rendererList = new List<Renderer>();
        AddRenderers(rendererList, visualRoot);
        AddRenderers(rendererList, targetRoot);
        AddRenderers(rendererList, animator != null ? animator.transform : null);
        AddRenderers(rendererList, npcRoot.transform);
        int nearbySkinnedCount = AddNearbySkinnedRenderers(rendererList, targetRoot.position);
        Renderer[] renderers = rendererList.ToArray();

        List<Collider> colliderList = new List<Collider>();
        AddColliders(colliderList, visualRoot);
        AddColliders(colliderList, targetRoot);
        AddColliders(colliderList, npcRoot.transform);
        Collider[] colliders = colliderList.ToArray();

        List<Transform> transformList = new List<Transform>();
        AddTransforms(transformList, npcRoot.transform);
        AddTransforms(transformList, targetRoot);
        Transform[] rigTransforms = transformList.ToArray();

        bool hasBounds = TryGetBounds(renderers, colliders, out Bounds bounds);
        // Plausible bounds between 0.7 and 5.5 m are clamped to 1.8 to 3.5 m; for example 1.6
        // becomes 1.8. Any other case uses 2.1 m.
        float height = hasBounds && bounds.size.y > 0.7f && bounds.size.y < 5.5f ? Mathf.Clamp(bounds.size.y, 1.8f, 3.5f) : 2.1f;

        // Takes the layer of the skinned renderer nearest targetRoot on the horizontal plane,
        // comparing squared distances. It feeds the log line below, which reports whether the
        // camera renders that layer.
        int renderLayer = targetRoot.gameObject.layer;
        float closestDistance = float.PositiveInfinity;
        foreach (Renderer renderer in renderers)
        {
            if (renderer is SkinnedMeshRenderer)
            {
                Vector3 center = renderer.bounds.center;
                float dx = center.x - targetRoot.position.x;
                float dz = center.z - targetRoot.position.z;
                float distance = dx * dx + dz * dz;
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    renderLayer = renderer.gameObject.layer;
                }
            }
        }

        TrackedBar tracked = CreateBar(npcRoot, behaviour, health, visualRoot, targetRoot, height, headAnchor, renderers, colliders, rigTransforms, renderLayer);
        if (tracked == null)
            return;

        // The bar is placed again after it is added, using the same rules as CreateBar, so it
        // starts at the right spot before the first OnLateUpdate.
        _bars.Add(tracked);
        tracked.BarPosition = GetBarPosition(tracked);
        tracked.BarRoot.position = tracked.BarPosition;
        tracked.BarRoot.localScale = Vector3.one * 0.003f;

        string boundsText = hasBounds ? bounds.min.y + ".." + bounds.max.y : "none";
        string headText = headAnchor != null ? headAnchor.position.y.ToString() : "none";
        string seesLayerText = _viewCamera == null ? "unknown" : ((_viewCamera.cullingMask & (1 << renderLayer)) != 0).ToString();

        LoggerInstance.Msg("Health bar tracking NPC: " + npcRoot.name + " at " + tracked.BarRoot.position
            + " (targetRootY=" + targetRoot.position.y
            + ", headY=" + headText
            + ", boundsY=" + boundsText
            + ", nearbySkinnedRenderers=" + nearbySkinnedCount
            + ", layer=" + renderLayer
            + ", cameraSeesLayer=" + seesLayerText + ")");
    }

    /// <summary>
    /// Scans every enabled skinned mesh in the scene twice. First it picks the one closest to the
    /// actor within 1.75 m horizontally (3.0625 is 1.75 squared), with its center between 2.5 m
    /// below and 6 m above the actor. Then it adds all meshes near that one. It returns only the
    /// number newly added to the list.
    /// </summary>
    private int AddNearbySkinnedRenderers(List<Renderer> list, Vector3 actorPosition)
    {
        SkinnedMeshRenderer[] skinnedRenderers = UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>();
        SkinnedMeshRenderer closest = null;
        float closestDistance = 3.0625f;

        foreach (SkinnedMeshRenderer skinned in skinnedRenderers)
        {
            if (skinned == null || !skinned.enabled)
                continue;

            Bounds bounds = skinned.bounds;
            // Ignores meshes under 0.25 m tall or larger than a single body could be, so small
            // props and level geometry cannot become the anchor.
            if (bounds.size.y < 0.25f || bounds.size.y > 6.5f || bounds.size.x > 4f || bounds.size.z > 4f)
                continue;

            float dx = bounds.center.x - actorPosition.x;
            float dz = bounds.center.z - actorPosition.z;
            float distance = dx * dx + dz * dz;
            float dy = bounds.center.y - actorPosition.y;
            if (distance > closestDistance || dy < -2.5f || dy > 6f)
                continue;

            // Each accepted mesh tightens the limit, so the loop ends with the nearest candidate.
            closestDistance = distance;
            closest = skinned;
        }

        if (closest == null)
            return 0;

        Vector3 closestCenter = closest.bounds.center;
        int added = 0;

        foreach (SkinnedMeshRenderer skinned in skinnedRenderers)
        {
            if (skinned == null || !skinned.enabled)
                continue;

            Bounds bounds = skinned.bounds;
            // The second pass accepts parts down to 0.15 m tall, smaller than the anchor pass, so
            // pieces like hands or heads can join. The closest mesh itself is added here unless it
            // is already listed.
            if (bounds.size.y < 0.15f || bounds.size.y > 6.5f || bounds.size.x > 4f || bounds.size.z > 4f)
                continue;

            float dx = bounds.center.x - closestCenter.x;
            float dz = bounds.center.z - closestCenter.z;
            float dy = bounds.center.y - actorPosition.y;
            // Keeps renderers within 0.8 m horizontally of the closest match. It gathers the other
            // skinned parts of the same body without reaching neighbouring characters.
            if (dx * dx + dz * dz > 0.8f * 0.8f || dy < -2.5f || dy > 6f || list.Contains(skinned))
                continue;

            list.Add(skinned);
            added++;
        }

        return added;
    }

    /// <summary>
    /// Adds every renderer under root, including inactive ones, while skipping entries already
    /// present; the Contains check is a linear search per renderer.
    /// </summary>
    private void AddRenderers(List<Renderer> list, Transform root)
    {
        if (root == null)
            return;

        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null && !list.Contains(renderer))
                list.Add(renderer);
        }
    }

    private void AddColliders(List<Collider> list, Transform root)
    {
        if (root == null)
            return;

        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (collider != null && !list.Contains(collider))
                list.Add(collider);
        }
    }

    private void AddTransforms(List<Transform> list, Transform root)
    {
        if (root == null)
            return;

        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            if (child != null && !list.Contains(child))
                list.Add(child);
        }
    }

    /// <summary>
    /// Merges the bounds of all enabled renderers and all enabled non-trigger colliders into one
    /// box. Trigger volumes are left out because they can extend well past the body.
    /// </summary>
    private bool TryGetBounds(Renderer[] renderers, Collider[] colliders, out Bounds bounds)
    {
        bool found = false;
        // Placeholder unit box at the origin. It is returned as-is only when nothing qualifies,
        // and callers then ignore it because the result is false.
        bounds = new Bounds(Vector3.zero, Vector3.one);

        if (renderers != null)
        {
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled)
                    continue;

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
        }

        if (colliders != null)
        {
            foreach (Collider collider in colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                    continue;

                if (!found)
                {
                    bounds = collider.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }
        }

        return found;
    }

    #endregion

    #region Health

    /// <summary>
    /// Uses the health at creation time as the bar's full value, so a newly tracked NPC starts at a
    /// full bar. It falls back to the engine maximum only when current health is at or near zero.
    /// </summary>
    private float ReadDisplayMaximumHealth(SubBehaviourHealth health)
    {
        if (health == null)
            return 100f;

        float current = health.cur_hp;
        return current > 0.001f ? current : ReadMaximumHealth(health);
    }

    private float ReadMaximumHealth(SubBehaviourHealth health)
    {
        if (health == null)
            return 100f;

        // Candidate member names are tried in order, first as a property and then as a field, and
        // only float-typed members are read.
        string[] memberNames = { "maxHitPoints", "max_Health", "maxHealth", "max_hp", "MaxHealth" };
        Type healthType = health.GetType();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        foreach (string memberName in memberNames)
        {
            try
            {
                PropertyInfo property = healthType.GetProperty(memberName, flags);
                if (property != null && property.PropertyType == typeof(float))
                    return Mathf.Max(1f, (float)property.GetValue(health, null));

                FieldInfo field = healthType.GetField(memberName, flags);
                if (field != null && field.FieldType == typeof(float))
                    return Mathf.Max(1f, (float)field.GetValue(health));
            }
            catch
            {
            }
        }

        return 100f;
    }

    #endregion

    #region Creation

    private TrackedBar CreateBar(GameObject npcRoot, BehaviourBaseNav behaviour, SubBehaviourHealth health, Transform visualRoot, Transform targetRoot, float height, Transform headAnchor, Renderer[] renderers, Collider[] colliders, Transform[] rigTransforms, int renderLayer)
    {
        // The Il2Cpp constructor takes its component list as an Il2Cpp type array, so the
        // RectTransform is present from creation.
        GameObject barObject = new GameObject("NpcHealthBar", new Il2CppReferenceArray<Il2CppSystem.Type>(new Il2CppSystem.Type[]
        {
            Il2CppType.Of<RectTransform>()
        }));
        // Layer 5 is Unity's built-in UI layer. OnLateUpdate reads this layer back when choosing a
        // camera.
        barObject.layer = 5;

        Canvas canvas = barObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = _viewCamera;
        canvas.overrideSorting = true;
        // 32760 is near the top of the 16-bit sorting-order range (max 32767), so the bar draws
        // over most other canvases.
        canvas.sortingOrder = 32760;
        // 220 by 24 canvas units at a 0.003 scale gives a bar about 0.66 m wide and 0.072 m tall.
        barObject.GetComponent<RectTransform>().sizeDelta = new Vector2(220f, 24f);
        barObject.transform.localScale = Vector3.one * 0.003f;

        GameObject background = new GameObject("Background", new Il2CppReferenceArray<Il2CppSystem.Type>(new Il2CppSystem.Type[]
        {
            Il2CppType.Of<RectTransform>(),
            Il2CppType.Of<CanvasRenderer>(),
            Il2CppType.Of<Image>()
        })) { layer = 5 };
        RectTransform backgroundRect = background.GetComponent<RectTransform>();
        Image backgroundImage = background.GetComponent<Image>();
        background.transform.SetParent(barObject.transform, false);
        // Stretched anchors with zero offsets make the dark background fill the whole canvas.
        backgroundRect.anchorMin = Vector2.zero;
        backgroundRect.anchorMax = Vector2.one;
        backgroundRect.offsetMin = Vector2.zero;
        backgroundRect.offsetMax = Vector2.zero;
        backgroundImage.color = new Color(0.02f, 0.02f, 0.02f, 0.95f);

        GameObject fill = new GameObject("HealthFill", new Il2CppReferenceArray<Il2CppSystem.Type>(new Il2CppSystem.Type[]
        {
            Il2CppType.Of<RectTransform>(),
            Il2CppType.Of<CanvasRenderer>(),
            Il2CppType.Of<Image>()
        })) { layer = 5 };
        RectTransform fillRect = fill.GetComponent<RectTransform>();
        Image fillImage = fill.GetComponent<Image>();
        fill.transform.SetParent(barObject.transform, false);
        fillRect.anchorMin = Vector2.zero;
        // Anchored to the left edge with a left pivot, so changing only the width shrinks the fill
        // toward the left.
        fillRect.anchorMax = new Vector2(0f, 1f);
        fillRect.pivot = new Vector2(0f, 0.5f);
        fillRect.anchoredPosition = new Vector2(2f, 0f);
        // Starting 2 units in with a 216 width leaves 2 units of background on the right (2 + 216
        // + 2 = 220).
        fillRect.sizeDelta = new Vector2(216f, -4f);
        fillImage.type = Image.Type.Simple;
        fillImage.color = new Color(0.18f, 0.92f, 0.25f);

        TrackedBar tracked = new TrackedBar
        {
            NpcRoot = npcRoot,
            Behaviour = behaviour,
            BehaviourInstanceId = behaviour != null ? behaviour.GetInstanceID() : 0,
            Health = health,
            MaximumHealth = ReadDisplayMaximumHealth(health),
            VisualRoot = visualRoot,
            TargetRoot = targetRoot,
            HeadAnchor = headAnchor,
            Renderers = renderers,
            Colliders = colliders,
            RigTransforms = rigTransforms,
            BarRoot = barObject.transform,
            BarPosition = Vector3.zero,
            Canvas = canvas,
            FillImage = fillImage,
            FillRect = fillRect,
            Height = height
        };
        // The first position is computed after every field is set, because GetBarPosition reads
        // the anchors, bounds sources and height from the finished entry.
        tracked.BarPosition = GetBarPosition(tracked);
        barObject.transform.position = tracked.BarPosition;
        return tracked;
    }

    #endregion

    /// <summary>
    /// All state for one NPC's bar: the NPC objects it follows, the data for measuring its position
    /// and health, and the UI objects to update each frame.
    /// </summary>
    private sealed class TrackedBar
    {
        public GameObject NpcRoot;
        public BehaviourBaseNav Behaviour;
        /// <summary>
        /// Stored as an int so it can be checked against the scan's ID set without touching the
        /// behaviour object.
        /// </summary>
        public int BehaviourInstanceId;
        public SubBehaviourHealth Health;
        public Transform VisualRoot;
        public Transform TargetRoot;
        public Transform HeadAnchor;
        public Renderer[] Renderers;
        public Collider[] Colliders;
        public Transform[] RigTransforms;
        public Transform BarRoot;
        public Vector3 BarPosition;
        public Canvas Canvas;
        public Image FillImage;
        public RectTransform FillRect;
        /// <summary>
        /// Fallback height above the anchor, already clamped to 1.8 to 3.5 m.
        /// </summary>
        public float Height;
        /// <summary>
        /// Health treated as a full bar; set once at creation and not refreshed.
        /// </summary>
        public float MaximumHealth;
        public float LastLoggedHealth = float.NaN;
    }
}
