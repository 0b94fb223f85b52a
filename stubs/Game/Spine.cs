// Stand-in for the Spine runtime (spine-csharp and spine-unity), which ships with the game and not
// here. It is not Spine: skins are named lists of attachment names, animations are names, and the
// animation state keeps one track entry a track whose time advances each frame.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Spine
{
    public class ExposedList<T> : IEnumerable<T>
    {
        public T[] Items = new T[0];
        public int Count;

        public void Add(T item)
        {
            if (Count == Items.Length) System.Array.Resize(ref Items, Count * 2 + 4);
            Items[Count++] = item;
        }

        public IEnumerator<T> GetEnumerator() => Items.Take(Count).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Animation
    {
        public Animation(string name) { Name = name; }

        public string Name { get; }
    }

    public class Skin
    {
        public Skin(string name) { Name = name; }

        public string Name { get; }
        public List<string> Attachments { get; } = new List<string>();

        /// <summary>Takes in the other skin's attachments.</summary>
        public void AddSkin(Skin skin) => Attachments.AddRange(skin.Attachments.Where(a => !Attachments.Contains(a)));

        public override string ToString() => Name + " [" + string.Join(", ", Attachments) + "]";
    }

    public class SkeletonData
    {
        public ExposedList<Skin> Skins { get; } = new ExposedList<Skin>();
        public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();

        public Skin FindSkin(string skinName) => Skins.FirstOrDefault(skin => skin.Name == skinName);
        public Animation FindAnimation(string animationName) => Animations.FirstOrDefault(a => a.Name == animationName);
    }

    public class Skeleton
    {
        public Skeleton(SkeletonData data) { Data = data; }

        public SkeletonData Data { get; }
        public Skin Skin { get; private set; }
        public float ScaleX { get; set; } = 1f;

        public void SetSkin(Skin newSkin) => Skin = newSkin;
        public void SetSlotsToSetupPose() { }
    }

    public class TrackEntry
    {
        public Animation Animation { get; internal set; }
        public bool Loop { get; set; }
        public float TrackTime { get; set; }
    }

    public class AnimationState
    {
        readonly SkeletonData data;

        public AnimationState(SkeletonData data) { this.data = data; }

        public ExposedList<TrackEntry> Tracks { get; } = new ExposedList<TrackEntry>();

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            while (Tracks.Count <= trackIndex) Tracks.Add(null);
            var entry = new TrackEntry { Animation = data.FindAnimation(animationName), Loop = loop };
            Tracks.Items[trackIndex] = entry;
            return entry;
        }

        public void ClearTrack(int trackIndex)
        {
            if (trackIndex < Tracks.Count) Tracks.Items[trackIndex] = null;
        }

        public void Update(float delta)
        {
            foreach (TrackEntry entry in Tracks) if (entry != null) entry.TrackTime += delta;
        }

        /// <summary>Poses the skeleton from the tracks; true when any track has an animation.</summary>
        public bool Apply(Skeleton skeleton, bool applyAttachments) => Tracks.Any(entry => entry?.Animation != null);
    }
}

namespace Spine.Unity
{
    public class SkeletonAnimation : MonoBehaviour
    {
        public SkeletonData SkeletonData;

        public Skeleton Skeleton { get; private set; }
        public AnimationState AnimationState { get; private set; }

        /// <summary>Builds the skeleton and its animation state; overwrite builds fresh ones even when they exist.</summary>
        public void Initialize(bool overwrite)
        {
            if (Skeleton != null && !overwrite) return;
            Skeleton = new Skeleton(SkeletonData);
            AnimationState = new AnimationState(SkeletonData);
        }

        void Awake() => Initialize(false);

        void Update() => AnimationState?.Update(Time.unscaledDeltaTime);
    }
}
