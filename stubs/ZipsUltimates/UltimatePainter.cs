// Stand-in for the optional companion mod "zip's ults" (assembly ZipsUltimates): its vector art,
// a triangle mesh that the plug-in rasterises into ultimate icons.
using System.Collections.Generic;
using UnityEngine;

namespace ZipsUltimates
{
    public struct ArtColor
    {
        public float R, G, B, A;

        public ArtColor(float r, float g, float b, float a = 1)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }
    }

    public struct ArtVertex
    {
        public float X, Y;
        public ArtColor Color;

        public ArtVertex(float x, float y, ArtColor color)
        {
            X = x;
            Y = y;
            Color = color;
        }
    }

    public sealed class ArtMesh
    {
        public List<ArtVertex> Vertices = new List<ArtVertex>();
        /// <summary>Triangles, three indices into Vertices each.</summary>
        public List<int> Indices = new List<int>();

        internal void Triangle(float ax, float ay, float bx, float by, float cx, float cy, ArtColor color)
        {
            int first = Vertices.Count;
            Vertices.Add(new ArtVertex(ax, ay, color));
            Vertices.Add(new ArtVertex(bx, by, color));
            Vertices.Add(new ArtVertex(cx, cy, color));
            Indices.Add(first);
            Indices.Add(first + 1);
            Indices.Add(first + 2);
        }

        internal void Box(float left, float bottom, float right, float top, ArtColor color)
        {
            Triangle(left, bottom, right, bottom, right, top, color);
            Triangle(left, bottom, right, top, left, top, color);
        }
    }

    /// <summary>
    /// HUD icons span ±28 units around the origin, scaled by size / 108; weapon models span about
    /// x .25 ± 1.45 and y ± 1.45.
    /// </summary>
    public static class UltimatePainter
    {
        static readonly ArtColor Gold = new ArtColor(1, .8f, .2f), Cyan = new ArtColor(.2f, .9f, 1), White = new ArtColor(.95f, .95f, 1),
            Red = new ArtColor(1, .25f, .2f), Green = new ArtColor(.3f, 1, .4f), Violet = new ArtColor(.78f, .42f, 1), Orange = new ArtColor(1, .55f, .1f);

        /// <summary>The charge ring: charge percent of a full turn, gold once ready.</summary>
        public static void Hud(ArtMesh mesh, float width, float height, float charge, bool ready, float offsetX, float offsetY)
        {
            float scale = Mathf.Min(width, height) / 108f;
            int segments = Mathf.RoundToInt(24 * Mathf.Clamp01(charge / 100f));
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * Mathf.PI * 2 / 24, a1 = (i + 1) * Mathf.PI * 2 / 24;
                float inner = 21 * scale, outer = 25 * scale;
                ArtColor color = ready ? Gold : White;
                mesh.Triangle(Mathf.Sin(a0) * inner + offsetX, Mathf.Cos(a0) * inner + offsetY, Mathf.Sin(a0) * outer + offsetX, Mathf.Cos(a0) * outer + offsetY, Mathf.Sin(a1) * outer + offsetX, Mathf.Cos(a1) * outer + offsetY, color);
                mesh.Triangle(Mathf.Sin(a0) * inner + offsetX, Mathf.Cos(a0) * inner + offsetY, Mathf.Sin(a1) * outer + offsetX, Mathf.Cos(a1) * outer + offsetY, Mathf.Sin(a1) * inner + offsetX, Mathf.Cos(a1) * inner + offsetY, color);
            }
        }

        /// <summary>A rocket tube (launcher) or a rifle silhouette.</summary>
        public static void ArsenalIcon(ArtMesh mesh, float size, bool launcher)
        {
            float s = size / 108f;
            if (launcher)
            {
                mesh.Box(-14 * s, -4 * s, 8 * s, 4 * s, Orange);
                mesh.Triangle(8 * s, -6 * s, 16 * s, 0, 8 * s, 6 * s, Red);
            }
            else
            {
                mesh.Box(-14 * s, -2 * s, 16 * s, 2 * s, Cyan);
                mesh.Box(-4 * s, -10 * s, 0, -2 * s, Cyan);
            }
        }

        /// <summary>Modes: 1 spiky shield, 2 fortress shield with a crosshair, 3 veil eye, 4 time-stop hourglass.</summary>
        public static void GuardVeilIcon(ArtMesh mesh, float size, int mode)
        {
            float s = size / 108f;
            if (mode <= 2)
            {
                ArtColor color = mode == 1 ? Green : Gold;
                mesh.Box(-10 * s, -2 * s, 10 * s, 12 * s, color);
                mesh.Triangle(-10 * s, -2 * s, 10 * s, -2 * s, 0, -14 * s, color);
                if (mode == 1)
                {
                    mesh.Triangle(-10 * s, 12 * s, -6 * s, 12 * s, -8 * s, 18 * s, White);
                    mesh.Triangle(6 * s, 12 * s, 10 * s, 12 * s, 8 * s, 18 * s, White);
                }
                else
                {
                    mesh.Box(-1 * s, -8 * s, 1 * s, 8 * s, Red);
                    mesh.Box(-6 * s, 2 * s, 6 * s, 4 * s, Red);
                }
            }
            else if (mode == 3)
            {
                mesh.Triangle(-16 * s, 0, 0, 9 * s, 16 * s, 0, Violet);
                mesh.Triangle(-16 * s, 0, 16 * s, 0, 0, -9 * s, Violet);
            }
            else
            {
                mesh.Triangle(-9 * s, 14 * s, 9 * s, 14 * s, 0, 0, Cyan);
                mesh.Triangle(-9 * s, -14 * s, 9 * s, -14 * s, 0, 0, Cyan);
            }
        }

        /// <summary>An eye; the boom variant adds a burst below it.</summary>
        public static void PeekIcon(ArtMesh mesh, float size, bool boom)
        {
            float s = size / 108f;
            mesh.Triangle(-14 * s, 4 * s, 0, 12 * s, 14 * s, 4 * s, White);
            mesh.Triangle(-14 * s, 4 * s, 14 * s, 4 * s, 0, -4 * s, White);
            mesh.Box(-3 * s, 1 * s, 3 * s, 7 * s, Cyan);
            if (boom)
            {
                mesh.Triangle(-10 * s, -8 * s, 10 * s, -8 * s, 0, -18 * s, Orange);
                mesh.Triangle(-6 * s, -18 * s, 6 * s, -18 * s, 0, -6 * s, Red);
            }
        }

        /// <summary>A homing missile, or an orbital satellite with its beam.</summary>
        public static void StrikeIcon(ArtMesh mesh, float size, bool orbital)
        {
            float s = size / 108f;
            if (orbital)
            {
                mesh.Box(-6 * s, 10 * s, 6 * s, 16 * s, White);
                mesh.Box(-2 * s, -16 * s, 2 * s, 10 * s, Cyan);
            }
            else
            {
                mesh.Box(-4 * s, -10 * s, 4 * s, 8 * s, White);
                mesh.Triangle(-4 * s, 8 * s, 4 * s, 8 * s, 0, 16 * s, Red);
                mesh.Triangle(-4 * s, -10 * s, 4 * s, -10 * s, 0, -16 * s, Orange);
            }
        }

        /// <summary>Falling drops: three bullets, or five red ones for raining death.</summary>
        public static void RainIcon(ArtMesh mesh, float size, bool death)
        {
            float s = size / 108f;
            int drops = death ? 5 : 3;
            ArtColor color = death ? Red : Gold;
            for (int i = 0; i < drops; i++)
            {
                float x = (i - (drops - 1) * .5f) * 7 * s, y = (i % 2 == 0 ? 6 : -2) * s;
                mesh.Triangle(x - 2.5f * s, y, x + 2.5f * s, y, x, y - 10 * s, color);
            }
        }

        /// <summary>Recolours the whole art violet for the supernova.</summary>
        public static void TintSupernova(ArtMesh mesh)
        {
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                ArtVertex vertex = mesh.Vertices[i];
                vertex.Color = new ArtColor((vertex.Color.R + Violet.R) * .5f, (vertex.Color.G + Violet.G) * .5f, (vertex.Color.B + Violet.B) * .5f, vertex.Color.A);
                mesh.Vertices[i] = vertex;
            }
        }

        /// <summary>The rocket launcher model: tube, warhead and grip.</summary>
        public static void LauncherModel(ArtMesh mesh)
        {
            mesh.Box(-.9f, -.22f, 1.15f, .22f, Orange);
            mesh.Triangle(1.15f, -.3f, 1.5f, 0, 1.15f, .3f, Red);
            mesh.Box(-.1f, -.7f, .15f, -.22f, White);
        }

        /// <summary>The rifle model; recoil pulls it back along x.</summary>
        public static void RifleModel(ArtMesh mesh, float recoil)
        {
            mesh.Box(-.5f - recoil, -.07f, 1.45f - recoil, .07f, Cyan);
            mesh.Box(-1f - recoil, -.25f, -.5f - recoil, .12f, White);
            mesh.Box(.1f - recoil, -.55f, .3f - recoil, -.07f, Gold);
        }
    }
}
