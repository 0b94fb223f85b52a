/*
 * Draws the mod's IMGUI elements: a status card of text lines, stacked fading toasts, a stats
 * panel of labelled rows, a look picker with buttons, and name tags over characters. Every draw
 * method first calls Build, which creates the shared GUIStyles for the current Scale and rebuilds
 * them only when that scale changes. Several methods change a shared style's colour or alignment
 * just before using it, so a style's state carries over from whichever call last touched it. The
 * methods call GUI functions, so they have to run from OnGUI.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace NebulaLamb
{
    /// <summary>
    /// Draws the status card, the toasts, the picker and the name tags with the
    /// game's own look: dark violet panels, a thin purple edge, pink highlights.
    /// Everything is drawn with IMGUI and plain textures, so nothing depends on
    /// a particular UI framework version inside the game.
    /// </summary>
    public class Overlay
    {
        /// <summary>
        /// Palette colours given as 0-255 channels; the panel alpha of 230 leaves the panels
        /// slightly see-through.
        /// </summary>
        static readonly Color Panel = new Color32(18, 14, 28, 230);
        static readonly Color Edge = new Color32(155, 48, 255, 255);
        static readonly Color Pink = new Color32(255, 95, 208, 255);
        static readonly Color Text = new Color32(236, 232, 245, 255);
        static readonly Color Muted = new Color32(178, 170, 196, 255);
        static readonly Color Good = new Color32(107, 227, 155, 255);
        static readonly Color Warn = new Color32(255, 184, 107, 255);
        static readonly Color Bad = new Color32(255, 107, 129, 255);

        Texture2D panelTexture;
        Texture2D edgeTexture;
        GUIStyle titleStyle;
        GUIStyle lineStyle;
        GUIStyle toastStyle;
        GUIStyle tagStyle;
        GUIStyle tagShadowStyle;
        GUIStyle labelStyle;
        GUIStyle valueStyle;
        GUIStyle sectionStyle;
        GUIStyle buttonStyle;
        GUIStyle bigStyle;
        Texture2D buttonTexture;
        Texture2D buttonHover;
        Texture2D confirmTexture;

        /// <summary>
        /// Makes a 1x1 texture of one colour that DrawTexture and style backgrounds stretch over
        /// any rect; HideAndDontSave keeps Unity from unloading it along with a scene or unused
        /// assets.
        /// </summary>
        static Texture2D Solid(Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        // Sized against the screen height, so the card fills its share of the
        // pixels on high resolution monitors too instead of shrinking away.
        float Scale { get { return Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f); } }

        /// <summary>
        /// -1 never matches a clamped scale, so the first Build always creates the styles.
        /// </summary>
        float builtForScale = -1;

        void Build()
        {
            float scale = Scale;
            // Example: a 2160-pixel-high screen gives scale 2 and 30-point titles, a 720-pixel one
            // clamps to 0.75 and 11-point titles; the styles are rebuilt only when that value
            // changes.
            if (Mathf.Approximately(scale, builtForScale) && titleStyle != null) return;
            builtForScale = scale;

            // The solid textures do not depend on scale, so they are made once and kept across
            // rebuilds.
            if (panelTexture == null)
            {
                panelTexture = Solid(Panel);
                edgeTexture = Solid(Edge);
            }

            // GUI.skin can only be read inside OnGUI, so these styles can only be built from a
            // draw call.
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(15 * scale), fontStyle = FontStyle.Bold, wordWrap = false };
            titleStyle.normal.textColor = Pink;

            lineStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(14 * scale), wordWrap = true };
            lineStyle.normal.textColor = Text;

            toastStyle = new GUIStyle(GUI.skin.box) { fontSize = Mathf.RoundToInt(15 * scale), alignment = TextAnchor.MiddleCenter, wordWrap = true };
            toastStyle.normal.background = panelTexture;
            toastStyle.normal.textColor = Text;
            toastStyle.padding = new RectOffset(Mathf.RoundToInt(14 * scale), Mathf.RoundToInt(14 * scale), Mathf.RoundToInt(8 * scale), Mathf.RoundToInt(8 * scale));

            tagStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(16 * scale), fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerCenter };
            tagStyle.normal.textColor = Text;
            // The shadow copies the tag style and differs only in its near-black colour, so both
            // labels lay out identically.
            tagShadowStyle = new GUIStyle(tagStyle);
            tagShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);

            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(14 * scale), wordWrap = false };
            labelStyle.normal.textColor = Muted;

            // Copied from labelStyle, so it shares labelStyle's size at this scale.
            valueStyle = new GUIStyle(labelStyle) { alignment = TextAnchor.UpperRight, fontStyle = FontStyle.Bold };
            valueStyle.normal.textColor = Text;

            sectionStyle = new GUIStyle(labelStyle) { fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(13 * scale) };
            sectionStyle.normal.textColor = Pink;
        }

        public void Draw(float cardAlpha, List<string> lines, List<Banner> banners)
        {
            Build();
            float scale = Scale;
            float pad = 16f * scale;
            float inner = 12f * scale;
            float lineHeight = 21f * scale;

            var savedColor = GUI.color;

            // Below 0.01 the card is skipped entirely, but the toasts below are still drawn.
            if (cardAlpha > 0.01f)
            {
                // GUI.color's alpha multiplies every following texture and label, which fades the
                // whole card at once; the caller's colour is restored at the end.
                GUI.color = new Color(1, 1, 1, cardAlpha);
                // Example at scale 1 on a 1920-wide screen: width 380, and the text area is 380 -
                // 24 - 4 = 352 pixels.
                float width = Mathf.Min(380f * scale, Screen.width - pad * 2);
                float contentWidth = width - inner * 2 - 4 * scale;

                float height = inner * 2 + lineHeight;
                // The height is measured before drawing so the background fits: padding, one title
                // line, then each line at least lineHeight, taller where it wraps.
                foreach (var line in lines) height += Mathf.Max(lineHeight, lineStyle.CalcHeight(new GUIContent(line), contentWidth));

                var rect = new Rect(pad, pad, width, height);
                GUI.DrawTexture(rect, panelTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.y, 3f * scale, rect.height), edgeTexture);

                float y = rect.y + inner;
                GUI.Label(new Rect(rect.x + inner + 4 * scale, y, contentWidth, lineHeight), "Nebula co-op", titleStyle);
                y += lineHeight;

                foreach (var line in lines)
                {
                    float h = Mathf.Max(lineHeight, lineStyle.CalcHeight(new GUIContent(line), contentWidth));
                    // Lines starting with a bullet or a star are drawn muted; lineStyle is shared,
                    // so the colour is set again for every line.
                    lineStyle.normal.textColor = line.StartsWith("•") || line.StartsWith("★") ? Muted : Text;
                    GUI.Label(new Rect(rect.x + inner + 4 * scale, y, contentWidth, h), line, lineStyle);
                    y += h;
                }
            }

            // Toasts stack downward from near the top of the screen.
            float toastWidth = Mathf.Min(560f * scale, Screen.width - pad * 2);
            // Toasts start 16% down the screen, and each one pushes the next down by its own
            // height plus a gap.
            float y2 = Screen.height * 0.16f;
            foreach (var banner in banners)
            {
                GUI.color = new Color(1, 1, 1, banner.Alpha);
                float h = toastStyle.CalcHeight(new GUIContent(banner.Text), toastWidth);
                // A fading toast rises slightly: at alpha 0.5 and scale 1 it is drawn 5 pixels
                // higher.
                float lift = (1f - banner.Alpha) * 10f * scale;
                GUI.Box(new Rect((Screen.width - toastWidth) / 2f, y2 - lift, toastWidth, h), banner.Text, toastStyle);
                y2 += h + 6f * scale;
            }

            // Restoring the caller's colour keeps these fades from carrying into other GUI
            // drawing.
            GUI.color = savedColor;
        }

        public struct Banner
        {
            public string Text;
            public float Alpha;
        }

        public struct StatRow
        {
            public string Label;
            public string Value;
            public int Health; // 0 normal, 1 good, 2 warn, 3 bad
        }

        /// <summary>
        /// The full breakdown, toggled with F7. Where the status card names
        /// what happened, this one is for knowing how the connection is doing.
        /// </summary>
        public void DrawStats(List<KeyValuePair<string, List<StatRow>>> sections)
        {
            Build();
            float scale = Scale;
            float pad = 16f * scale;
            float inner = 14f * scale;
            float lineHeight = 21f * scale;
            float width = Mathf.Min(400f * scale, Screen.width - pad * 2);

            // The height comes from row counts, not measured text: each section adds its rows plus
            // a header line and a 6-unit gap, and one more line is added for the hint.
            float height = inner * 2 + lineHeight * 1.4f;
            foreach (var section in sections) height += lineHeight * (section.Value.Count + 1) + 6 * scale;
            height += lineHeight; // hint

            // Sits at the right edge, lower down, clear of the status card.
            float top = pad + 190f * scale;
            // The height is clipped to the space below top, so a long list is cut off at the
            // bottom margin rather than drawn off screen.
            var rect = new Rect(Screen.width - width - pad, top, width, Mathf.Min(height, Screen.height - top - pad));
            GUI.DrawTexture(rect, panelTexture);
            // Here the accent edge is on the right side, mirroring the status card's left edge.
            GUI.DrawTexture(new Rect(rect.xMax - 3f * scale, rect.y, 3f * scale, rect.height), edgeTexture);

            float x = rect.x + inner;
            float barWidth = width - inner * 2 - 4 * scale;
            float y = rect.y + inner;

            GUI.Label(new Rect(x, y, barWidth, lineHeight * 1.4f), "Connection stats", titleStyle);
            y += lineHeight * 1.4f;

            foreach (var section in sections)
            {
                GUI.Label(new Rect(x, y, barWidth, lineHeight), section.Key, sectionStyle);
                y += lineHeight;
                foreach (var row in section.Value)
                {
                    // The label takes the left 55% and the right-aligned value the right 55%, so
                    // the two columns overlap by 10% of the width.
                    GUI.Label(new Rect(x, y, barWidth * 0.55f, lineHeight), row.Label, labelStyle);
                    // valueStyle is shared, so its colour is set for each row from Health.
                    valueStyle.normal.textColor = row.Health == 1 ? Good : row.Health == 2 ? Warn : row.Health == 3 ? Bad : Text;
                    GUI.Label(new Rect(x + barWidth * 0.45f, y, barWidth * 0.55f, lineHeight), row.Value, valueStyle);
                    y += lineHeight;
                }
                y += 6 * scale;
            }

            // Every call that changes labelStyle's colour leaves it muted, so the row labels above
            // are drawn muted as well.
            labelStyle.normal.textColor = Muted;
            GUI.Label(new Rect(x, y, barWidth, lineHeight), "F7 closes this, F9 pins the status card", labelStyle);
        }

        public int DrawPicker(string current, int position, int total, List<string> others)
        {
            Build();
            float scale = Scale;

            // The picker styles are built on first use and rebuilt when the rounded 16-point size
            // no longer matches the current scale; the textures are kept.
            if (buttonStyle == null || !Mathf.Approximately(buttonStyle.fontSize, Mathf.RoundToInt(16 * scale)))
            {
                buttonTexture = buttonTexture ?? Solid(new Color32(40, 31, 64, 255));
                buttonHover = buttonHover ?? Solid(new Color32(58, 46, 85, 255));
                confirmTexture = confirmTexture ?? Solid(Pink);

                buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(16 * scale), fontStyle = FontStyle.Bold };
                buttonStyle.normal.background = buttonTexture;
                buttonStyle.hover.background = buttonHover;
                buttonStyle.active.background = buttonHover;
                buttonStyle.normal.textColor = Text;
                buttonStyle.hover.textColor = Text;
                buttonStyle.active.textColor = Text;

                bigStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(24 * scale), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                bigStyle.normal.textColor = Text;
            }

            float width = Mathf.Min(460f * scale, Screen.width - 32f * scale);
            float row = 22f * scale;
            // Fixed space plus one 22-unit row per other player, with one row reserved even when
            // nobody else is there: 3 others at scale 1 give 236 + 66 = 302.
            float height = (236f + 22f * Mathf.Max(1, others.Count)) * scale;
            var rect = new Rect((Screen.width - width) / 2f, Screen.height * 0.58f, width, height);
            // Placed 58% down the screen, then moved up if its bottom would cross the 16-unit
            // margin.
            if (rect.yMax > Screen.height - 16f * scale) rect.y = Screen.height - 16f * scale - height;

            GUI.DrawTexture(rect, panelTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 3f * scale), edgeTexture);

            float x = rect.x + 18f * scale;
            float w = width - 36f * scale;
            float y = rect.y + 14f * scale;

            GUI.Label(new Rect(x, y, w, row), "Choose your look", titleStyle);
            y += row + 6f * scale;

            float arrow = 52f * scale;
            // The return value is 0 when nothing was pressed, -1 for previous, 1 for next and 2
            // for confirm; a later button overwrites an earlier one.
            int change = 0;
            if (GUI.Button(new Rect(x, y, arrow, 44f * scale), "<", buttonStyle)) change = -1;
            GUI.Label(new Rect(x + arrow, y, w - arrow * 2, 44f * scale), current, bigStyle);
            if (GUI.Button(new Rect(x + w - arrow, y, arrow, 44f * scale), ">", buttonStyle)) change = 1;
            y += 48f * scale;

            labelStyle.normal.textColor = Muted;
            // The alignment is centred for this one line and set back to left, because labelStyle
            // is shared with the other panels.
            labelStyle.alignment = TextAnchor.UpperCenter;
            GUI.Label(new Rect(x, y, w, row), string.Format("{0} of {1}. Your character changes as you browse.", position, total), labelStyle);
            labelStyle.alignment = TextAnchor.UpperLeft;
            y += row + 4f * scale;

            GUI.Label(new Rect(x, y, w, row), others.Count == 0 ? "Nobody else is here yet." : "Others in this world:", sectionStyle);
            y += row;
            foreach (var name in others)
            {
                labelStyle.normal.textColor = Text;
                GUI.Label(new Rect(x, y, w, row), name, labelStyle);
                y += row;
            }
            y += 8f * scale;

            // A fresh copy each call gives the confirm button its pink look without changing
            // buttonStyle, which the arrows use.
            var confirmStyle = new GUIStyle(buttonStyle);
            confirmStyle.normal.background = confirmTexture;
            confirmStyle.hover.background = confirmTexture;
            confirmStyle.normal.textColor = new Color32(18, 14, 28, 255);
            confirmStyle.hover.textColor = new Color32(18, 14, 28, 255);
            if (GUI.Button(new Rect(x, y, w, 42f * scale), "Play as this look", confirmStyle)) change = 2;

            labelStyle.normal.textColor = Muted;
            GUI.Label(new Rect(x, y + 46f * scale, w, row), "Arrow keys or Q / E to browse, Enter to pick, F8 any time", labelStyle);

            return change;
        }

        /// <summary>
        /// The floating name over every player's head. Positioned from where
        /// their body is in the world, so it stays put as they walk around.
        /// </summary>
        public void NameTag(Renderer body, string name, bool isHost)
        {
            var camera = Camera.main;
            if (body == null || camera == null) return;

            var bounds = body.bounds;
            float top = float.MinValue;
            // The centre decides the horizontal position and whether the body is in front of the
            // camera.
            var head = camera.WorldToScreenPoint(bounds.center);
            if (head.z <= 0) return; // behind the camera

            // Bits 0, 1 and 2 of i pick min or max for x, y and z, giving all eight box corners;
            // the highest projected corner is the top of the body on screen from any camera angle.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                top = Mathf.Max(top, camera.WorldToScreenPoint(corner).y);
            }

            Build();
            float scale = Scale;
            string text = isHost ? "★ " + name : name;
            float width = 260f * scale;
            float height = 24f * scale;
            // WorldToScreenPoint counts y up from the bottom while GUI counts down from the top,
            // so the tag sits at Screen.height - top, raised by its own height and a small gap.
            var rect = new Rect(head.x - width / 2f, Screen.height - top - height - 2f * scale, width, height);
            // The shadow is the same text offset 1.5 units right and down, drawn first so the real
            // label lies over it.
            var shadow = new Rect(rect.x + 1.5f * scale, rect.y + 1.5f * scale, rect.width, rect.height);

            // tagStyle is shared by every tag, so its colour is set on each call: pink for the
            // host, normal text otherwise.
            tagStyle.normal.textColor = isHost ? Pink : Text;
            GUI.Label(shadow, text, tagShadowStyle);
            GUI.Label(rect, text, tagStyle);
        }
    }
}
