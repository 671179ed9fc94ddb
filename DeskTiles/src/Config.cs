/*
 * Holds the program's settings as plain public fields with built-in defaults; a Config owns its
 * groups, each group owns its items, and extra values sit in string-keyed dictionaries.
 */
using System.Collections.Generic;

namespace DeskTiles {
    public class Item { public string id; public string name; public string path; public string src; }
    /// <summary>
    /// Items start as an empty list rather than null, so a new group accepts items at once.
    /// </summary>
    public class Group { public string id; public string name; public string cover; public List<Item> items = new List<Item>(); }
    public class Config {
        public bool hideTaskbar;
        public bool ownWallpaper;
        public int port = Brand.Port;
        public int seq = 1;
        public bool hideIcons = true;
        public string weExe = "";
        public string dockId = "";
        public string bgName = "";
        public string layout = "";
        public List<string> wallpaperDirs = new List<string>();
        public List<Group> groups = new List<Group>();
        public Dictionary<string, string> photos = new Dictionary<string, string>();
        public Dictionary<string, string> opts = new Dictionary<string, string>();
        public string unsplashKey = "";
    }
}
