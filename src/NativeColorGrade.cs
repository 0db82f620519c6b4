/*
 * Reproduces the camera's post-processing color grading on a standalone texture and reports when
 * that grading may have changed. Source reaches the main camera's PostProcessLayer entirely
 * through reflection and returns the grading settings and the renderer's baked lookup texture.
 * Apply draws the image through the stack's uber shader with that lookup and writes the graded
 * pixels back in place, keeping the original alpha. Revision polls the same source at most twice a
 * second and increments a counter whenever a hash of it changes, so callers can compare counters
 * to know when to regrade. The warned flag is shared, so only the first failure from either path
 * is logged.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolbeRel
{
    internal static class NativeColorGrade
    {
        /// <summary>
        /// Created on the first successful Apply, reused by later calls and destroyed by Dispose.
        /// </summary>
        private static Material material;
        private static bool warned;
        /// <summary>
        /// True only after Apply has written graded pixels; every call clears it first, so any
        /// early return or exception leaves it false.
        /// </summary>
        internal static bool LastApplied;
        private static float nextPaletteCheck;
        private static int paletteSignature;
        /// <summary>
        /// Only ever increases, by one for each observed change of paletteSignature.
        /// </summary>
        private static int revision;
        internal static int Revision
        {
            get
            {
                // Between polls the cached counter is returned unchanged; unscaled time keeps
                // polling going while the game is paused or slowed.
                if (Time.unscaledTime < nextPaletteCheck)
                    return revision;
                nextPaletteCheck = Time.unscaledTime + 0.5f;
                // Standard 17/31 hash fold. With no camera, layer and lut both add 0: 17*31 = 527,
                // then 527*31 = 16337, then the color space value is added.
                int signature = 17;
                try
                {
                    RenderTexture lut;
                    object settings;
                    string mode;
                    Component layer;
                    bool active = Source(out lut, out settings, out mode, out layer);
                    signature = signature * 31 + (layer ? layer.GetInstanceID() : 0);
                    // The lookup texture is hashed only when Source returned true, because
                    // otherwise it may be null or not created.
                    signature = signature * 31 + (active ? lut.GetInstanceID() : 0);
                    signature = signature * 31 + (int)QualitySettings.activeColorSpace;
                    // Settings are hashed even when Source returned false, so a change to a
                    // parameter is noticed before a lookup texture exists.
                    if (settings != null)
                        foreach (System.Reflection.FieldInfo parameterField in settings.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                        {
                            object parameter = parameterField.GetValue(settings);
                            if (parameter != null)
                            {
                                // Each public instance field is treated as a parameter: its public
                                // value field is hashed when present, otherwise the parameter
                                // object itself.
                                System.Reflection.FieldInfo value = parameter.GetType().GetField("value", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                                object raw = value != null ? value.GetValue(parameter) : parameter;
                                signature = signature * 31 + (raw != null ? raw.GetHashCode() : 0);
                            }
                        }
                }
                catch (Exception e)
                {
                    // Every failed poll hashes to 0, so a lasting failure increments the revision
                    // only once, when it begins.
                    signature = 0;
                    if (!warned)
                    {
                        warned = true;
                        Plugin.Warn("Native palette change detection unavailable: " + e.GetBaseException().Message);
                    }
                }
                if (signature != paletteSignature)
                {
                    paletteSignature = signature;
                    revision++;
                }
                return revision;
            }
        }

        /// <summary>
        /// Returns true only when the whole reflective chain succeeds and the selected lookup
        /// texture exists on the GPU. The out values are reset first and filled as far as the chain
        /// got, so a false result can still carry a layer or settings. A missing field or parameter
        /// throws instead of returning false; both callers catch it.
        /// </summary>
        private static bool Source(out RenderTexture lut, out object settings, out string mode, out Component layer)
        {
            lut = null;
            settings = null;
            mode = "";
            layer = null;
            Camera camera = Camera.main;
            if (!camera)
                return false;
            // Looked up by type name; the ColorGrading type is then taken from that component's
            // own assembly.
            layer = camera.GetComponent("PostProcessLayer");
            if (!layer)
                return false;
            Type grading = layer.GetType().Assembly.GetType("UnityEngine.Rendering.PostProcessing.ColorGrading");
            if (grading == null)
                return false;
            System.Reflection.MethodInfo get = AccessTools.Method(layer.GetType(), "GetBundle", new[] { typeof(Type) });
            if (get == null)
                return false;
            object bundle = get.Invoke(layer, new object[] { grading });
            if (bundle == null)
                return false;
            object renderer = AccessTools.Field(bundle.GetType(), "m_Renderer").GetValue(bundle);
            if (renderer == null)
                return false;
            settings = AccessTools.Property(bundle.GetType(), "settings").GetValue(bundle, null);
            // LowDefinitionRange selects the LDR lookup texture; any other grading mode selects
            // the log-encoded one.
            mode = Value(settings, "gradingMode").ToString();
            lut = AccessTools.Field(renderer.GetType(), mode == "LowDefinitionRange"
                ? "m_InternalLdrLut" : "m_InternalLogLut").GetValue(renderer) as RenderTexture;
            return lut && lut.IsCreated();
        }

        /// <summary>
        /// Grades the image in place, only in linear color space. State changed here (active render
        /// target, sRGB write, temporary textures) is restored or released in finally whether the
        /// pass succeeds, returns early or throws.
        /// </summary>
        internal static void Apply(Texture2D image)
        {
            LastApplied = false;
            if (!image || QualitySettings.activeColorSpace != ColorSpace.Linear)
                return;
            RenderTexture temporary = null;
            RenderTexture previous = RenderTexture.active;
            bool sRGBWrite = GL.sRGBWrite;
            Texture2D stock = null;
            try
            {
                RenderTexture lut;
                object settings;
                string mode;
                Component layer;
                if (!Source(out lut, out settings, out mode, out layer))
                    return;
                if (!material)
                {
                    Shader shader = Shader.Find("Hidden/PostProcessing/Uber");
                    if (!shader)
                        return;
                    material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                }
                // Clears keywords left by a previous call so the 3D and 2D variants are never
                // enabled together.
                material.shaderKeywords = new string[0];
                if (lut.dimension == TextureDimension.Tex3D)
                {
                    material.EnableKeyword("COLOR_GRADING_HDR_3D");
                    material.SetTexture("_Lut3D", lut);
                    // For a 32-texel 3D lookup this sets (1/32, 31): texel size and the largest
                    // index.
                    material.SetVector("_Lut3D_Params", new Vector4(1f / lut.width, lut.width - 1, 0f, 0f));
                }
                else
                {
                    material.EnableKeyword(mode == "LowDefinitionRange" ? "COLOR_GRADING_LDR_2D" : "COLOR_GRADING_HDR_2D");
                    material.SetTexture("_Lut2D", lut);
                    // For a 1024x32 strip this sets (1/1024, 1/32, 31): texel sizes in both axes
                    // and the largest row index.
                    material.SetVector("_Lut2D_Params", new Vector4(1f / lut.width, 1f / lut.height, lut.height - 1, 0f));
                }
                // A white texture so the sampled auto-exposure value is 1.
                material.SetTexture("_AutoExposureTex", Texture2D.whiteTexture);
                // Flips V on platforms whose texture origin is at the top, so the read-back image
                // is not upside down.
                material.SetVector("_UVTransform", SystemInfo.graphicsUVStartsAtTop ? new Vector4(1f, -1f, 0f, 1f) : new Vector4(1f, 1f, 0f, 0f));
                material.SetVector("_UVScaleOffset", new Vector4(1f, 1f, 0f, 0f));
                material.SetFloat("_RenderViewportScaleFactor", 1f);
                // postExposure is in stops and becomes a linear factor: 1 gives 2, -1 gives 0.5, 0
                // gives 1.
                material.SetFloat("_PostExposure", Mathf.Pow(2f, Convert.ToSingle(Value(settings, "postExposure"))));
                // Same size as the image, so the read-back below covers it pixel for pixel.
                temporary = RenderTexture.GetTemporary(image.width, image.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Mesh mesh = AccessTools.Property(layer.GetType().Assembly.GetType(
                    "UnityEngine.Rendering.PostProcessing.RuntimeUtilities"), "fullscreenTriangle")
                    .GetValue(null, null) as Mesh;
                material.SetTexture("_MainTex", image);
                GL.sRGBWrite = true;
                RenderTexture.active = temporary;
                GL.Clear(false, true, Color.clear);
                material.SetPass(0);
                Graphics.DrawMeshNow(mesh, Matrix4x4.identity);
                stock = new Texture2D(image.width, image.height, TextureFormat.RGBA32, false);
                // ReadPixels copies from RenderTexture.active, which is the temporary target set
                // above.
                stock.ReadPixels(new Rect(0, 0, image.width, image.height), 0, 0);
                stock.Apply(false, false);
                // The grading pass does not keep the source alpha, so each pixel's original alpha
                // is copied back by index; both arrays have the image's dimensions.
                Color32[] original = image.GetPixels32();
                Color32[] result = stock.GetPixels32();
                for (int i = 0; i < result.Length; i++)
                    result[i].a = original[i].a;
                image.SetPixels32(result);
                image.Apply(false, false);
                LastApplied = true;
            }
            catch (Exception e)
            {
                // Shares the warned flag with Revision.
                if (!warned)
                {
                    warned = true;
                    Plugin.Warn("Native portrait color grade unavailable: " + e.GetBaseException().Message);
                }
            }
            finally
            {
                GL.sRGBWrite = sRGBWrite;
                RenderTexture.active = previous;
                if (temporary)
                    RenderTexture.ReleaseTemporary(temporary);
                if (stock)
                    UnityEngine.Object.Destroy(stock);
            }
        }

        /// <summary>
        /// Returns a post-processing parameter's public value field, for example the gradingMode
        /// enum or the postExposure float; a missing field throws, which the callers catch.
        /// </summary>
        private static object Value(object settings, string field)
        {
            object parameter = AccessTools.Field(settings.GetType(), field).GetValue(settings);
            return parameter.GetType().GetField("value", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).GetValue(parameter);
        }

        internal static void Dispose()
        {
            // A destroyed material compares as false, so a later Apply builds a new one.
            if (material)
                UnityEngine.Object.Destroy(material);
        }
    }
}
