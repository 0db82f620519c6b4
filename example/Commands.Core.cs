/*
 * Commands for spawning players, shooting, waiting, pressing keys and clicking, plus show, which
 * prints the last drawn frame as text. Screen turns Host.Drawn into labelled items, sorts them by
 * height and groups nearby ones into rows. Original, Average and Hue name the pictures and colours
 * in those labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SolbeRel.Example
{
    internal sealed partial class Script
    {
        [Command("player <id> <team> [nickname]")]
        private void Player(string[] args)
        {
            int id = Int(args, 0), team = Int(args, 1);
            // The truth test on p skips null or destroyed entries. An id that is already taken is
            // refused before World.Spawn runs.
            if (PlayerManager.instance.players.Exists(p => p && p.playerID == id)) throw new ArgumentException("player " + id + " exists");
            // Only the third word becomes the nickname; any further words are ignored.
            World.Spawn(id, team, args.Length > 2 ? args[2] : null);
        }

        [Command("shoot <attacker> <victim> <damage>")]
        private void Shoot(string[] args)
        {
            World.Shoot(World.Find(Int(args, 0)), World.Find(Int(args, 1)), Float(args, 2));
        }

        [Command("wait <seconds>")]
        private void Wait(string[] args)
        {
            Host.Run(Float(args, 0));
        }

        [Command("key <KeyCode> down|up")]
        private void Key(string[] args)
        {
            if (!Enum.TryParse(Word(args, 0), true, out KeyCode key)) throw new ArgumentException("no key '" + args[0] + "'");
            string state = Word(args, 1).ToLowerInvariant();
            if (state != "down" && state != "up") throw new ArgumentException("'" + args[1] + "' is neither down nor up");
            Host.SetKey(key, state == "down");
            Host.Frame();
        }

        [Command("click <x> <y>")]
        private void Click(string[] args)
        {
            Host.Click(Float(args, 0), Float(args, 1));
            Host.Frame();
        }

        [Command("show")]
        private void Show(string[] args)
        {
            // The frame is run first so Screen reads what is drawn now.
            Host.Frame();
            output.WriteLine("--- screen at " + Time.time.ToString("0.00") + "s ---");
            foreach (string line in Screen()) output.WriteLine("  " + line);
        }

        [Command("quit")]
        private void Quit(string[] args)
        {
            UnityEngine.Object.Destroy(World.Loader);
            output.WriteLine("plug-in unloaded");
        }

        /// <summary>
        /// The last frame as text, top to bottom: things whose centres lie within 12 pixels share a
        /// line, left to right. Background fills and the corner mask are left out; thin coloured
        /// bars (accents) are named by colour.
        /// </summary>
        internal static List<string> Screen()
        {
            var items = new List<(float X, float Y, string Text)>();
            foreach (Drawn d in Host.Drawn)
            {
                string text;
                // Text that is empty or only spaces is dropped; any other text is quoted as drawn,
                // untrimmed.
                if (d.Text != null) text = d.Text.Trim().Length == 0 ? null : "\"" + d.Text + "\"";
                else if (d.Texture == "UnityWhite") text = d.Rect.width <= 6 && d.Rect.height >= 16 && d.Color.maxColorComponent > .5f && Hue(d.Color) != "white" ? "|" + Hue(d.Color) + "|" : null;
                else if (d.Texture.Contains("corner mask")) text = null;
                else text = "[" + d.Texture + (d.Image is Texture2D image ? (d.Texture == "Zip frozen notice" ? Original(image) : "") + ", " + Hue(Average(image)) : "") + "]";
                if (text != null) items.Add((d.Rect.x, d.Rect.center.y, text));
            }
            var lines = new List<string>();
            float top = float.NegativeInfinity;
            var row = new List<(float X, float Y, string Text)>();
            // The sentinel at positive infinity never reaches the output: its jump of more than 12
            // pixels flushes the last real row.
            foreach (var item in items.OrderBy(i => i.Y).Append((0f, float.PositiveInfinity, null)))
            {
                // A row closes once an item lies more than 12 pixels below the row's first item.
                // Centres 100, 108 and 115 give rows {100, 108} and {115}.
                if (item.Y - top > 12f && row.Count > 0)
                {
                    lines.Add(string.Join("  ", row.OrderBy(i => i.X).Select(i => "@" + Mathf.RoundToInt(i.X) + "," + Mathf.RoundToInt(i.Y) + " " + i.Text)));
                    row.Clear();
                }
                if (row.Count == 0) top = item.Y;
                row.Add(item);
            }
            return lines;
        }

        /// <summary>A feed notice's frozen copy of a picture is named after the live picture it was copied from.</summary>
        private static string Original(Texture2D copy)
        {
            Color32[] pixels = copy.GetPixels32();
            // The source is another live texture of the same size with identical pixels. With
            // several matches the first one found wins; with none, the name is left out.
            Texture2D source = UnityEngine.Object.FindObjectsOfType<Texture2D>().FirstOrDefault(t => t.name != copy.name && t.width == copy.width && t.height == copy.height && t.GetPixels32().SequenceEqual(pixels));
            return source ? " = " + source.name : "";
        }

        private static Color Average(Texture2D texture)
        {
            Color sum = Color.clear;
            float weight = 0f;
            foreach (Color32 pixel in texture.GetPixels32())
            {
                Color c = pixel;
                // Each pixel counts by its alpha, so transparent pixels do not darken the average.
                // A wholly transparent picture gives Color.clear.
                sum += c * c.a;
                weight += c.a;
            }
            return weight > 0f ? sum / weight : Color.clear;
        }

        /// <summary>The colour's name: white or grey when unsaturated, else its hue.</summary>
        internal static string Hue(Color color)
        {
            Color.RGBToHSV(color, out float h, out float s, out float v);
            if (color.a <= .01f) return "clear";
            if (s < .25f) return v > .7f ? "white" : "grey";
            float deg = h * 360f;
            // Hue bands are in degrees, and red wraps round 0 (below 15 or from 330 up). For
            // example, h = 0.5 gives 180 degrees, which is cyan.
            return deg < 15 || deg >= 330 ? "red" : deg < 42 ? "orange" : deg < 70 ? "gold" : deg < 160 ? "green" : deg < 200 ? "cyan" : deg < 255 ? "blue" : "purple";
        }
    }
}
