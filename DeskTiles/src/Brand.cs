/*
 * Supplies fixed branding constants plus names and paths that pick one of two variants from the
 * Rel flag; with Rel set, the wallpaper folder is App inside My Pictures.
 */
using System;
using System.IO;

namespace DeskTiles {
    internal static class Brand {
        public const string App = "Lanvenia";
        public const int Port = 48521;
        public static readonly bool Rel = true;
        public static string Wall() {
            if (!Rel) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WALLPAPER");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), App);
        }
        public static string WallName { get { return Rel ? App : "WALLPAPER"; } }
        public static string MyPhotos { get { return Rel ? "My photos" : "Мои фото"; } }
        public static string PresetPhotos { get { return Rel ? "Preset photos" : "Пресеты (свои фото)"; } }
        /// <summary>
        /// Folder of the running executable, taken from the Windows Forms application path.
        /// </summary>
        public static string AppDir { get { return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath); } }
    }
}
