// Stand-in for the Unity engine: Sprite (quad mesh), SpriteRenderer, TrailRenderer and ParticleSystem data (nothing is rendered).
using System;

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// Keeps the 0..1 pivot given to Create as it is, whereas Unity's Sprite.pivot reports the
        /// pivot in pixels of the rect.
        /// </summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2[] vertices { get; private set; }
        public Vector2[] uv { get; private set; }
        public ushort[] triangles { get; private set; }
        public Bounds bounds { get; private set; }

        /// <summary>
        /// A quad of the texture rect, in units (pixels / pixelsPerUnit) around the pivot (0..1 of the rect);
        /// vertices bottom-left, bottom-right, top-right, top-left, triangles 0-1-2 and 2-3-0.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            // Always builds a four-vertex quad, whereas Unity's Sprite.Create defaults to a tight
            // mesh that follows the texture's opaque outline.
            float w = rect.width / pixelsPerUnit, h = rect.height / pixelsPerUnit, px = pivot.x * w, py = pivot.y * h;
            float u0 = rect.x / texture.width, v0 = rect.y / texture.height, u1 = rect.xMax / texture.width, v1 = rect.yMax / texture.height;
            return new Sprite
            {
                name = texture.name,
                texture = texture,
                rect = rect,
                pivot = pivot,
                pixelsPerUnit = pixelsPerUnit,
                vertices = new[] { new Vector2(-px, -py), new Vector2(w - px, -py), new Vector2(w - px, h - py), new Vector2(-px, h - py) },
                uv = new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1) },
                triangles = new ushort[] { 0, 1, 2, 2, 3, 0 },
                bounds = new Bounds(new Vector3(w * .5f - px, h * .5f - py, 0f), new Vector3(w, h, 0f))
            };
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new Gradient();

        /// <summary>The gradient's colour at its start; setting it makes a two-key gradient to the current end colour.</summary>
        public Color startColor
        {
            get => colorGradient.Evaluate(0f);
            set
            {
                Color end = colorGradient.Evaluate(1f);
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(value, 0f), new GradientColorKey(end, 1f) },
                    new[] { new GradientAlphaKey(value.a, 0f), new GradientAlphaKey(end.a, 1f) });
                colorGradient = g;
            }
        }
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient startColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);

        /// <summary>A view on the system: setting through it changes the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxGradient startColor
            {
                get => system.startColor;
                set => system.startColor = value;
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;

            public MinMaxGradient(Color color)
            {
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
            }

            public Color color
            {
                get => colorMax;
                set => colorMin = colorMax = value;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
