using System.Collections.Generic;
using UnityEngine;
using Spine;
using Spine.Unity;

namespace NebulaLamb
{
    /// <summary>
    /// The client-side body that stands in for another player of a multiplayer game.
    ///
    /// It's a clone of the host's own PlayerFarming Spine object, stripped of every component except
    /// the transform, the mesh and the Spine animation machinery. Apply writes the snapshot's animation
    /// tracks into the clone's own Spine.AnimationState, which advances every frame, while the position
    /// is eased toward the latest snapshot, so the puppet moves smoothly instead of stepping at the
    /// network rate.
    /// </summary>
    public class Puppet : MonoBehaviour
    {
        /// <summary>Components kept on the clone's Spine gameObject: transform, mesh, and the Spine
        /// animation machinery. Everything else on it, and everything below it, is stripped.</summary>
        private static readonly HashSet<string> KeptComponents = new HashSet<string>
        {
            "UnityEngine.Transform",
            "UnityEngine.MeshFilter",
            "UnityEngine.MeshRenderer",
            "Spine.Unity.SkeletonAnimation",
            "Spine.Unity.SkeletonRendererCustomMaterials",
            "OnlyReflectUpright",
        };

        private SkeletonAnimation spine;
        private readonly string[] appliedAnimations = new string[PlayerSnapshot.MaxTracks];
        private Vector3 target;
        private float scaleX = 1f;
        private bool placed;
        private string appliedSkin;
        public string DisplayName;

        /// <summary>The puppet's mesh renderer, or null when there is no skeleton.</summary>
        public Renderer Body =>
            spine != null ? spine.GetComponent<MeshRenderer>() : null;

        public static Puppet Create(PlayerFarming template, string displayName)
        {
            var root = new GameObject("NebulaPuppet " + displayName);
            // The root starts inactive so the cloned components don't run Awake or OnEnable before
            // Strip has removed them.
            root.SetActive(false);
            root.transform.SetParent(template.transform.parent, false);
            root.transform.position = template.transform.position;

            // Only the Spine child is cloned, under a fresh root. The clone carries none of the
            // template's root-level components.
            GameObject body = Instantiate(template.Spine.gameObject, root.transform, false);
            body.name = "Spine";
            body.transform.localPosition = template.Spine.transform.localPosition;
            body.transform.localRotation = template.Spine.transform.localRotation;
            body.transform.localScale = template.Spine.transform.localScale;
            Strip(body);

            var puppet = root.AddComponent<Puppet>();
            puppet.DisplayName = displayName;
            puppet.spine = body.GetComponent<SkeletonAnimation>();
            puppet.spine.enabled = true;

            root.SetActive(true);
            // Lay the skeleton out once now, so the puppet has a pose before its first snapshot.
            puppet.spine.Initialize(true);
            return puppet;
        }

        private static void Strip(GameObject gameObject)
        {
            // The include-inactive flag also reaches disabled children. The list is taken before
            // any destruction, which is why destroyed entries are skipped by the null check.
            foreach (Component component in gameObject.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                if (KeptComponents.Contains(component.GetType().FullName)) continue;
                var behaviour = component as Behaviour;
                // The component is disabled before it is destroyed, so no per-frame callback can
                // run in between.
                if (behaviour != null) behaviour.enabled = false;
                Object.DestroyImmediate(component);
            }
        }

        public void Apply(PlayerSnapshot snapshot)
        {
            target = snapshot.Position;
            // The first snapshot teleports the puppet, so it never glides in from the template's
            // spawn point.
            if (!placed) { transform.position = target; placed = true; }
            scaleX = snapshot.ScaleX;

            if (spine == null || spine.Skeleton == null) return;

            if (snapshot.Skin != appliedSkin) ApplySkin(snapshot.Skin);

            Spine.AnimationState state = spine.AnimationState;
            for (int i = 0; i < PlayerSnapshot.MaxTracks; i++)
            {
                string animation = snapshot.Animations[i];
                // Comparing only the name lets the local AnimationState keep advancing. The
                // received time seeds a track only when its animation changes, so later snapshot
                // times are ignored.
                if (animation == appliedAnimations[i]) continue;   // already playing it; leave its clock running
                appliedAnimations[i] = animation;
                if (animation == null)
                    state.ClearTrack(i);
                else if (spine.Skeleton.Data.FindAnimation(animation) != null)
                    state.SetAnimation(i, animation, snapshot.Loops[i]).TrackTime = snapshot.Times[i];
            }
        }

        /// <summary>A skin is a set of attachments; the copied skeleton still has its own skeletonData,
        /// so the puppet can be handed the host's visual state directly - no asset needed on disk.</summary>
        private void ApplySkin(string skinNames)
        {
            appliedSkin = skinNames;
            SkeletonData data = spine.Skeleton.Data;
            // Names that aren't found are ignored. If none match, the result is an empty skin.
            var skin = new Skin("Nebula Puppet Skin");
            foreach (string name in skinNames.Split('|'))
            {
                Skin part = data.FindSkin(name);
                if (part != null) skin.AddSkin(part);
            }
            spine.Skeleton.SetSkin(skin);
            // Slots are reset to the setup pose so attachments from the previous skin don't
            // linger.
            spine.Skeleton.SetSlotsToSetupPose();
            // Restore the animated attachment layer on top of the new skin.
            spine.AnimationState.Apply(spine.Skeleton, true);
        }

        private void Update()
        {
            if (!placed) return;
            float distance = Vector3.Distance(transform.position, target);
            // A gap over 6 units is treated as a teleport or a scene move and snaps rather than
            // glides.
            if (distance > 6f)
                transform.position = target;
            else
            {
                // This easing is independent of frame rate. At 60 fps, dt is about 0.0167, so k is
                // about 1 - e^-0.233, or 0.21. That closes about 21% of the gap each frame and
                // about 75% in 0.1 s.
                float k = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);
                transform.position = Vector3.Lerp(transform.position, target, k);
            }
            // Facing is written every frame, probably because animation application could
            // overwrite ScaleX.
            if (spine != null && spine.Skeleton != null) spine.Skeleton.ScaleX = scaleX;
        }
    }
}
