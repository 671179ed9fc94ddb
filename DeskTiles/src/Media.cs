using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Windows.Foundation;
using Windows.Media.Control;

namespace DeskTiles
{
 // What this computer plays now, from the Windows media session (any player, Spotify on this PC
 // included). A background poll keeps the last snapshot; Sp fills in what the session can't.
 internal static class Media
 {
  static readonly object L=new object();
  static GlobalSystemMediaTransportControlsSessionManager mgr;
  public static string artFile="";
  static string key="", title="", artist="", album="";
  static bool playing; static double pos, dur; static DateTime at=DateTime.MinValue;

  public static void Init(string dataDir)
  {
   artFile=Path.Combine(dataDir,"media.png");
   new Thread(Loop){IsBackground=true}.Start();
  }

  static T W<T>(IAsyncOperation<T> op){ return op.AsTask().Result; }
  static GlobalSystemMediaTransportControlsSession Session()
  {
   if(mgr==null) mgr=W(GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
   return mgr.GetCurrentSession();
  }

  static void Loop()
  {
   while(true)
   {
    try{ Poll(); }
    catch{ lock(L)title=""; }
    Thread.Sleep(1500);
   }
  }

  static void Poll()
  {
   var s=Session();
   if(s==null){ lock(L){ title=""; playing=false; } return; }
   var p=W(s.TryGetMediaPropertiesAsync());
   var tl=s.GetTimelineProperties();
   string k=p.Title+"\n"+p.Artist+"\n"+p.AlbumTitle;
   if(k!=key)
   {
    // a new track: keep its cover for GET /media/art
    try{ File.Delete(artFile); }catch{}
    if(p.Thumbnail!=null)
     using(var st=W(p.Thumbnail.OpenReadAsync()).AsStreamForRead()) using(var im=Image.FromStream(st)) im.Save(artFile,ImageFormat.Png);
   }
   lock(L)
   {
    key=k; title=p.Title??""; artist=p.Artist??""; album=p.AlbumTitle??"";
    playing=s.GetPlaybackInfo().PlaybackStatus==GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
    pos=tl.Position.TotalSeconds; dur=(tl.EndTime-tl.StartTime).TotalSeconds; at=tl.LastUpdatedTime.UtcDateTime;
   }
  }

  // True while the session has a title; times in seconds, the position as of when.
  public static bool Snap(out string t,out string a,out string al,out bool pl,out double ps,out double du,out DateTime when)
  {
   lock(L){ t=title;a=artist;al=album;pl=playing;ps=pos;du=dur;when=at; return title.Length>0; }
  }

  // Error string on failure, null on success.
  public static string Cmd(string c)
  {
   try
   {
    var s=Session();
    if(s==null) return "Nothing is playing";
    IAsyncOperation<bool> op=c=="toggle"?s.TryTogglePlayPauseAsync():c=="next"?s.TrySkipNextAsync():c=="prev"?s.TrySkipPreviousAsync():null;
    if(op==null) return "unknown command";
    if(!W(op)) return "The player did not take the command";
    if(c=="toggle") lock(L)playing=!playing;
    return null;
   }
   catch(Exception ex){ return ex.Message; }
  }
 }
}
