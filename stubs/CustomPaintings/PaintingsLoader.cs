// Stand-in for the CustomPaintings mod's image loader, a second BepInEx plug-in: it loads the
// images of every plug-in folder named CustomPaintings and logs each folder and each image
// through its "CustomPaintings.CP_Loader" source, the way the real loader reports its work.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace CustomPaintings
{
    [BepInPlugin("CustomPaintings", "CustomPaintings", "1.0.0")]
    public sealed class PaintingsLoader : BaseUnityPlugin
    {
        private void Awake()
        {
            var log = BepInEx.Logging.Logger.CreateLogSource("CustomPaintings.CP_Loader");
            foreach (string folder in Directory.EnumerateDirectories(Paths.PluginPath, "CustomPaintings", SearchOption.AllDirectories))
            {
                log.LogInfo("Loading images from: " + folder);
                int loaded = 0;
                foreach (string image in Directory.EnumerateFiles(folder).Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)))
                {
                    if (new Texture2D(2, 2).LoadImage(File.ReadAllBytes(image))) log.LogInfo($"Loaded image #{++loaded}: {Path.GetFileName(image)}");
                    else log.LogWarning("Could not load image " + image);
                }
            }
        }
    }
}
