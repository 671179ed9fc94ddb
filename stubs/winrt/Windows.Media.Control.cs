// Stand-in for the Windows Runtime (Windows.Foundation, Windows.Media.Control, Windows.Storage.Streams
// and the System.Runtime.WindowsRuntime bridges AsTask/AsStreamForRead), whose contracts package is not
// served. Only the members Media calls. The "current session" is described by the JSON file named by
// the environment variable LANVENIA_MEDIA_SESSION:
//   {"title","artist","album","playing":true,"position":s,"duration":s,"thumbnail":"path"}
// No variable or no file: no session. The commands write the file back (toggle flips "playing",
// next/prev set "skipped"), so a run can see them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult> { }
    // every operation of the stand-in completes at once
    sealed class Done<T> : IAsyncOperation<T> { public readonly T Value; public Done(T v) { Value = v; } }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// AsTask completes at once with the stored value. It works only on operations made by this
        /// stub, since any other IAsyncOperation fails the cast.
        /// </summary>
        public static Task<T> AsTask<T>(this IAsyncOperation<T> op) { return Task.FromResult(((Done<T>)op).Value); }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// The stream comes from opening the thumbnail file on disk by its path, not from a Windows
        /// Runtime stream.
        /// </summary>
        public static Stream AsStreamForRead(this IRandomAccessStreamWithContentType s) { return File.OpenRead(((FileThumb)s).Path); }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamWithContentType { }
    public interface IRandomAccessStreamReference { IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync(); }
    sealed class FileThumb : IRandomAccessStreamReference, IRandomAccessStreamWithContentType
    {
        public readonly string Path;
        public FileThumb(string p) { Path = p; }
        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() { return new Done<IRandomAccessStreamWithContentType>(this); }
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        { return new Done<GlobalSystemMediaTransportControlsSessionManager>(new GlobalSystemMediaTransportControlsSessionManager()); }

        public GlobalSystemMediaTransportControlsSession GetCurrentSession()
        {
            string f = Environment.GetEnvironmentVariable("LANVENIA_MEDIA_SESSION");
            return string.IsNullOrEmpty(f) || !File.Exists(f) ? null : new GlobalSystemMediaTransportControlsSession(f);
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        readonly string file;
        readonly Dictionary<string, object> d;
        internal GlobalSystemMediaTransportControlsSession(string f)
        {
            file = f;
            d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f)) ?? new Dictionary<string, object>();
        }
        string S(string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
        double N(string k) { double v; return double.TryParse(S(k), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            string t = S("thumbnail");
            return new Done<GlobalSystemMediaTransportControlsSessionMediaProperties>(new GlobalSystemMediaTransportControlsSessionMediaProperties
            { Title = S("title"), Artist = S("artist"), AlbumTitle = S("album"), Thumbnail = File.Exists(t) ? new FileThumb(t) : null });
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            // This stub reports only Playing or Paused, unlike the real session, which can also
            // report Closed, Opened, Changing or Stopped.
            return new GlobalSystemMediaTransportControlsSessionPlaybackInfo { PlaybackStatus = S("playing") == "True"
                ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused };
        }

        // the position holds as of the file's last change
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            // StartTime is always zero in this stub. Position and EndTime are read as seconds, and
            // a missing or unreadable value gives zero.
            return new GlobalSystemMediaTransportControlsSessionTimelineProperties { StartTime = TimeSpan.Zero,
                Position = TimeSpan.FromSeconds(N("position")), EndTime = TimeSpan.FromSeconds(N("duration")),
                LastUpdatedTime = new DateTimeOffset(File.GetLastWriteTimeUtc(file)) };
        }

        IAsyncOperation<bool> Write(string k, object v)
        {
            d[k] = v;
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(d));
            return new Done<bool>(true);
        }
        public IAsyncOperation<bool> TryTogglePlayPauseAsync() { return Write("playing", S("playing") != "True"); }
        public IAsyncOperation<bool> TrySkipNextAsync() { return Write("skipped", "next"); }
        public IAsyncOperation<bool> TrySkipPreviousAsync() { return Write("skipped", "prev"); }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal set; }
        public string Artist { get; internal set; }
        public string AlbumTitle { get; internal set; }
        public IRandomAccessStreamReference Thumbnail { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan StartTime { get; internal set; }
        public TimeSpan EndTime { get; internal set; }
        public TimeSpan Position { get; internal set; }
        public DateTimeOffset LastUpdatedTime { get; internal set; }
    }
}
