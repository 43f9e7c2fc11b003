// Stand-in of KSP's GameDatabase, for running the plug-in without the game.
// Reads every .cfg under <ApplicationRootPath>/GameData when the host starts the game.
using System;
using System.Collections.Generic;
using System.IO;

public class GameDatabase
{
    private readonly List<UrlDir.UrlConfig> configs = new List<UrlDir.UrlConfig>();

    public static GameDatabase Instance { get; private set; } = new GameDatabase();

    // The top-level nodes of that name, in file order, files in ordinal path order.
    public UrlDir.UrlConfig[] GetConfigs(string typeName)
    {
        return configs.FindAll(c => c.config.name == typeName).ToArray();
    }

    // Reads the game folder's GameData afresh (host side).
    internal static void Load()
    {
        Instance = new GameDatabase();
        string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (!Directory.Exists(gameData))
        {
            return;
        }

        string[] files = Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string file in files)
        {
            string relative = file.Substring(gameData.Length).TrimStart(Path.DirectorySeparatorChar, '/')
                .Replace(Path.DirectorySeparatorChar, '/');
            // Built as the plug-in builds its own paths, so its writers write back to the same string.
            var url = new UrlDir.UrlFile(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/" + relative));
            ConfigNode root = ConfigNode.Load(file);
            if (root == null)
            {
                continue;
            }

            foreach (var node in root.nodes)
            {
                Instance.configs.Add(new UrlDir.UrlConfig(url, node));
            }
        }
    }
}

public class UrlDir
{
    public class UrlFile
    {
        public string fullPath;

        internal UrlFile(string fullPath)
        {
            this.fullPath = fullPath;
        }
    }

    public class UrlConfig
    {
        public UrlFile parent;
        public ConfigNode config;

        internal UrlConfig(UrlFile parent, ConfigNode config)
        {
            this.parent = parent;
            this.config = config;
        }
    }
}
