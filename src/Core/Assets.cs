/*
 * Loads the panel's textures once from PNGs embedded in the assembly into public static fields.
 * Load passes each file name to LoadTex, which reads the bytes with ReadResource. It decodes them
 * by calling Unity's LoadImage through reflection, trying ImageConversion first and then
 * Texture2D's own method. If the resource is missing, no decoder is found or decoding throws, it
 * uses a 1x1 dark texture instead.
 */
using UnityEngine;
using System.IO;
using System.Reflection;

namespace LocationFinder.Core
{
    public static class Assets
    {
        public static Texture2D PanelHeader;
        public static Texture2D BtnNormal;
        public static Texture2D BtnHover;
        public static Texture2D Separator;

        /// <summary>
        /// Set only after all four textures are assigned, and Load returns at once while it is
        /// true, so repeated calls do no work.
        /// </summary>
        public static bool Loaded { get; private set; } = false;

        private const string NS = "LocationFinder";

        public static void Load()
        {
            if (Loaded) return;

            PanelHeader = LoadTex("woodpanel_flik.png");
            BtnNormal = LoadTex("button_tab.png");
            BtnHover  = LoadTex("button_tab_hover.png");
            Separator  = LoadTex("panel_separator.png");

            Loaded = true;
            LocationFinderPlugin.Log.LogInfo("Assets loaded.");
        }

        private static Texture2D LoadTex(string filename)
        {
            byte[] bytes = ReadResource(filename);
            if (bytes == null) return Fallback();

            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            Texture2D tex = new Texture2D(2, 2);
            try
            {
                // Try the ImageConversion module first
                System.Type icType = System.Type.GetType(
                    "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                if (icType != null)
                {
                    MethodInfo m = icType.GetMethod("LoadImage",
                        new System.Type[] { typeof(Texture2D), typeof(byte[]) });
                    // ImageConversion.LoadImage is static, so it is invoked with a null target and
                    // the texture as its first argument.
                    if (m != null) { m.Invoke(null, new object[] { tex, bytes }); return tex; }
                }
                // Fallback: LoadImage(byte[]) as a direct member of Texture2D
                MethodInfo loadImg = typeof(Texture2D).GetMethod("LoadImage",
                    new System.Type[] { typeof(byte[]) });
                if (loadImg != null) { loadImg.Invoke(tex, new object[] { bytes }); return tex; }
            }
            catch { }

            // Reached when neither decoder was found or one threw; the partly filled texture is
            // dropped.
            return Fallback();
        }

        private static readonly Assembly _asm = System.Reflection.Assembly.GetExecutingAssembly();

        private static byte[] ReadResource(string filename)
        {
            // Example: "button_tab.png" becomes "LocationFinder.Resources.button_tab.png";
            // GetManifestResourceStream returns null when no resource has that name.
            string resName = NS + ".Resources." + filename;
            using (Stream s = _asm.GetManifestResourceStream(resName))
            {
                if (s == null) return null;
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static Texture2D Fallback()
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, new Color(0.1f, 0.08f, 0.04f));
            t.Apply();
            return t;
        }
    }
}
