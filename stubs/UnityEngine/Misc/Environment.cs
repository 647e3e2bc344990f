// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI recording what was drawn; Screen, QualitySettings, SystemInfo as plain values.
using System.IO;

namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        // Stand-in-only: the tint (GUI.color then) of the last DrawTexture and the frame (Time.frameCount) it was drawn in.
        public static Color LastDrawnColor { get; private set; }
        public static int LastDrawnFrame { get; private set; } = -1;

        public static void DrawTexture(Rect position, Texture image)
        {
            if (image == null) throw new System.ArgumentNullException(nameof(image), "Texture is null");
            LastDrawnColor = color;
            LastDrawnFrame = Time.frameCount;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 in this stub, while Unity reports the current window
        /// or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static bool fullScreen { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; }
        /// <summary>
        /// The level is always 5 in this stub, while Unity returns the level that is currently set.
        /// </summary>
        public static int GetQualityLevel() => 5;
    }

    public static class SystemInfo
    {
        public static string processorType => Read("/proc/cpuinfo", "model name") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int systemMemorySize => long.TryParse(Read("/proc/meminfo", "MemTotal")?.Split(' ')[0], out long kb) ? (int)(kb / 1024) : 0;
        public static string graphicsDeviceName => "Null Device";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;

        private static string Read(string file, string key)
        {
            try
            {
                foreach (var line in File.ReadLines(file))
                    if (line.StartsWith(key) && line.IndexOf(':') >= 0) return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            return null;
        }
    }
}
