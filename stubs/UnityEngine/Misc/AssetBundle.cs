// Stand-in for the Unity engine (UnityEngine): asset bundles: a file that exists opens, holding the assets the host registered for its path.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object[] allAssets { get; internal set; } = new Object[0];
    }

    public sealed class AssetBundle : Object
    {
        private static readonly Dictionary<string, (List<Object> assets, List<string> scenes)> Content = new Dictionary<string, (List<Object>, List<string>)>();
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private string _path;

        private AssetBundle() { }

        private static (List<Object> assets, List<string> scenes) For(string filePath)
        {
            string key = Path.GetFullPath(filePath);
            if (!Content.TryGetValue(key, out var c)) Content[key] = c = (new List<Object>(), new List<string>());
            return c;
        }

        // Stand-in-only: the assets a bundle file holds (the editor's build of it); the file itself must exist to be opened.
        public static void Register(string filePath, params Object[] assets) => For(filePath).assets.AddRange(assets);

        // Stand-in-only: marks the bundle file as holding a scene (SceneManager loads it by the name the host registered).
        public static void RegisterScene(string filePath, string scenePath) => For(filePath).scenes.Add(scenePath);

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            string full = Path.GetFullPath(path);
            if (Loaded.Exists(b => b != null && b._path == full))
            {
                Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { _path = full, name = Path.GetFileName(path) };
            Loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            Engine.Post(() =>
            {
                request.assetBundle = LoadFromFile(path);
                request.Complete();
            });
            return request;
        }

        public Object[] LoadAllAssets() => For(_path).assets.FindAll(a => a != null).ToArray();

        public AssetBundleRequest LoadAllAssetsAsync()
        {
            var request = new AssetBundleRequest();
            Engine.Post(() =>
            {
                request.allAssets = this != null ? LoadAllAssets() : new Object[0];
                request.Complete();
            });
            return request;
        }
    }
}
