/*
 * Supplies images to the UI. Image loads a file from the application's Assets/Images resource
 * folder and keeps every result per file name, including null when loading failed. Emblem maps an
 * emblem id onto a fixed list and asks Image for emb_<id>.png. Remote builds a downscaled bitmap
 * from a web address and falls back to the placeholder through Image.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Perfect_World_Launcher.UI
{
    /// <summary>Bundled image assets.</summary>
    public static class Assets
    {
        /// <summary>
        /// Keyed by the exact file string passed in (default case-sensitive comparer); values may
        /// be null for files that failed to load.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache =
            new Dictionary<string, ImageSource>();

        /// <summary>Loads an image by file name (in Assets/Images).</summary>
        public static ImageSource Image(string file)
        {
            ImageSource src;
            if (Cache.TryGetValue(file, out src)) return src;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri("pack://application:,,,/Assets/Images/" + file, UriKind.Absolute);
                // OnLoad decodes the whole image during EndInit, and Freeze then makes the bitmap
                // read-only and usable from other threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                src = bmp;
            }
            catch
            {
                src = null;
            }
            // Failures are stored too, so later calls for the same name return null at once
            // without trying again.
            Cache[file] = src;
            return src;
        }

        /// <summary>Bundled emblem image for an emblem id, with the crown emblem as the fallback.</summary>
        public static ImageSource Emblem(string name)
        {
            // Unknown or empty id falls back to the crown emblem.
            if (string.IsNullOrWhiteSpace(name)) name = "crown";
            // The id is trimmed and lower-cased before matching: " Dragon " becomes "dragon" and
            // yields emb_dragon.png, while "phoenix" is not listed and yields emb_crown.png.
            switch (name.Trim().ToLowerInvariant())
            {
                case "dragon": case "swords": case "trophy": case "laurel":
                case "kronos": case "chest": case "crown": case "hands":
                case "arena": case "tiger": case "lazur": case "event":
                case "armageddon":
                case "minigvg": case "dynasty": case "bids": case "worldboss":
                case "territory": case "vij":
                    name = name.Trim().ToLowerInvariant();
                    break;
                default:
                    name = "crown";
                    break;
            }
            return Image("emb_" + name + ".png");
        }

        /// <summary>Loads a remote image (downscaled to 480 px wide); onFailed receives the
        /// placeholder if downloading or decoding fails.</summary>
        public static ImageSource Remote(string url, Action<ImageSource> onFailed)
        {
            if (string.IsNullOrWhiteSpace(url)) return Image("video_placeholder.jpg");
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(url, UriKind.Absolute);
                // Only the width is set, so the decoder keeps the aspect ratio: a 1920×1080
                // picture decodes to 480×270.
                bmp.DecodePixelWidth = 480;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // The returned bitmap may still be downloading; if the download or decode fails
                // later, onFailed receives the placeholder so the caller can swap it in.
                if (onFailed != null)
                {
                    bmp.DownloadFailed += (s, e) => onFailed(Assets.Image("video_placeholder.jpg"));
                    bmp.DecodeFailed += (s, e) => onFailed(Assets.Image("video_placeholder.jpg"));
                }
                return bmp;
            }
            catch
            {
                // A malformed or relative URL makes the Uri constructor throw and lands here,
                // returning the placeholder without calling onFailed.
                return Image("video_placeholder.jpg");
            }
        }
    }
}
