using UnityEngine.SceneManagement;
using Spine.Unity;

namespace NebulaLamb
{
    /// <summary>
    /// What another player's body looked like this network tick. Everything the client updates
    /// (position, facing, animation tracks and track times, which skins are worn) is <see cref="Capture"/>d,
    /// serialised through <see cref="FrameBuilder"/>, and applied to a client-side <see cref="Puppet"/>.
    /// The client's own Spine.AnimationState advances the animations between ticks, so motion stays
    /// smooth past the snapshot rate.
    /// </summary>
    public class PlayerSnapshot
    {
        /// <summary>
        /// Fixed track count keeps every frame the same shape. Write and Read always loop over
        /// exactly this many tracks, so changing it breaks compatibility with peers built with the
        /// other value.
        /// </summary>
        public const int MaxTracks = 4;

        public string Scene = "";
        public UnityEngine.Vector3 Position;
        public float ScaleX = 1f;
        public string Skin = "";
        public readonly string[] Animations = new string[MaxTracks];
        public readonly bool[] Loops = new bool[MaxTracks];
        public readonly float[] Times = new float[MaxTracks];
        public float ReceivedAt;

        /// <summary>
        /// Runs on the sending side. Tracks past MaxTracks are dropped, and empty tracks stay null,
        /// which Write sends as "".
        /// </summary>
        public static PlayerSnapshot Capture(PlayerFarming player)
        {
            var snapshot = new PlayerSnapshot
            {
                Scene = SceneManager.GetActiveScene().name,
                Position = player.transform.position,
                Skin = SkinNames(player),
            };

            SkeletonAnimation spine = player.Spine;
            if (spine != null && spine.Skeleton != null)
            {
                snapshot.ScaleX = spine.Skeleton.ScaleX;
                var tracks = spine.AnimationState.Tracks;
                // tracks.Count can be smaller than MaxTracks. Slots it never reaches keep their
                // defaults: null, false and 0.
                for (int i = 0; i < MaxTracks && i < tracks.Count; i++)
                {
                    Spine.TrackEntry track = tracks.Items[i];
                    if (track?.Animation == null) continue;
                    snapshot.Animations[i] = track.Animation.Name;
                    snapshot.Loops[i] = track.Loop;
                    snapshot.Times[i] = track.TrackTime;
                }
            }
            return snapshot;
        }

        /// <summary>The player's look: the base skin plus the weapon skin in hand, as one |-separated string.</summary>
        public static string SkinNames(PlayerFarming player)
        {
            var names = new System.Collections.Generic.List<string> { Looks.BaseFor(player) };
            // Any exception while looking up the weapon drops only the weapon part, so the base
            // skin is still sent.
            try
            {
                if (player.currentWeapon != EquipmentType.None)
                {
                    WeaponData weapon = EquipmentManager.GetWeaponData(player.currentWeapon);
                    if (weapon != null) names.Add("Weapons/" + weapon.Skin.ToString());
                }
            }
            catch (System.Exception) { }
            return string.Join("|", names.ToArray());
        }

        /// <summary>
        /// Field order here must match Read exactly, because the parser has no tags or lengths to
        /// resync on.
        /// </summary>
        public void Write(FrameBuilder frame)
        {
            frame.Text(Scene).F32(Position.x).F32(Position.y).F32(Position.z)
                .F32(ScaleX).Text(Skin);
            for (int i = 0; i < MaxTracks; i++)
                frame.Text(Animations[i] ?? "").U8((byte)(Loops[i] ? 1 : 0)).F32(Times[i]);
        }

        /// <summary>
        /// Reads fields in the order Write wrote them. ReceivedAt is stamped locally and is never
        /// sent.
        /// </summary>
        public static PlayerSnapshot Read(FrameParser parser)
        {
            var snapshot = new PlayerSnapshot
            {
                Scene = parser.Text(),
                Position = new UnityEngine.Vector3(parser.F32(), parser.F32(), parser.F32()),
                ScaleX = parser.F32(),
                Skin = parser.Text(),
                ReceivedAt = UnityEngine.Time.unscaledTime,
            };
            for (int i = 0; i < MaxTracks; i++)
            {
                string animation = parser.Text();
                // An empty string becomes null again, because Puppet.Apply treats null as "clear
                // this track".
                snapshot.Animations[i] = animation.Length == 0 ? null : animation;
                snapshot.Loops[i] = parser.U8() == 1;
                snapshot.Times[i] = parser.F32();
            }
            return snapshot;
        }
    }
}
