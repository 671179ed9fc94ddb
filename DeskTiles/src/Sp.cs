/*
 * Keeps a Spotify account linked through the OAuth authorization-code flow with PKCE, then mirrors
 * playback state into static fields that other code reads. Init loads the saved client id and
 * refresh token from spotify.json and starts a thread that polls every two seconds, but only while
 * Want was called within the last 20 seconds and no rate-limit pause is running. BeginLogin must
 * come before Callback, which checks the state it issued and swaps the code for tokens. Every Web
 * API request goes through Api, which gets tokens via EnsureToken and retries once after a 401.
 * Most shared fields are read and written under lock L.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DeskTiles
{
 /// <summary>
 /// Persisted to spotify.json; Init replaces null fields with empty strings so later Length checks
 /// cannot throw.
 /// </summary>
 public class SpCfg { public string clientId=""; public string refresh=""; }
 /// <summary>
 /// One upcoming queue entry; img holds the smallest https image, or the largest if no small one
 /// was found.
 /// </summary>
 public class SpItem { public string uri="", title="", artist="", img=""; }

 // Spotify now-playing over the Spotify Web API. Polling only runs while a wallpaper
 // window wants it and stays silent otherwise.
 internal static class Sp
 {
  /// <summary>
  /// Sent space-separated and URL-escaped in the authorize URL; the library scopes back the like,
  /// unlike and contains calls.
  /// </summary>
  const string Scopes="user-read-playback-state user-modify-playback-state user-read-currently-playing user-library-read user-library-modify";
  static readonly object L=new object();
  static SpCfg c=new SpCfg();
  /// <summary>
  /// accessExp is set 60 seconds before the token really expires, so a refresh happens before
  /// Spotify rejects it.
  /// </summary>
  static string access="", file; static DateTime accessExp=DateTime.MinValue;
  /// <summary>
  /// Hold the PKCE verifier and state between BeginLogin and Callback; Callback clears them, so
  /// each sign-in link works only once.
  /// </summary>
  static string pendVerifier="", pendState=""; static DateTime pendAt=DateTime.MinValue;
  /// <summary>
  /// wantAt is the last Want call; pauseUntil comes from a 429 Retry-After and blocks polling until
  /// it passes.
  /// </summary>
  static DateTime wantAt=DateTime.MinValue, pauseUntil=DateTime.MinValue;
  static int port;
  public static bool ok;
  public static DateTime at=DateTime.MinValue;
  public static string uri="", title="", artist="", album="", art="", devId="", devName="", devType="", err="";
  public static bool playing, liked, likedKnown; public static double posMs, durMs;
  public static List<SpItem> queue=new List<SpItem>();
  /// <summary>
  /// likedFor and queueFor record which track uri the liked flag and queue were fetched for, so
  /// each is refetched only when the track changes.
  /// </summary>
  static string likedFor="", queueFor=""; static DateTime queueAt=DateTime.MinValue;

  public static void Init(string dataDir,int p)
  {
   // Redirect is built from this port and must be the same in the authorize URL and the token
   // exchange.
   port=p; file=Path.Combine(dataDir,"spotify.json");
   // A missing, unreadable or malformed file leaves an empty config instead of failing startup.
   try{ if(File.Exists(file)) c=new JavaScriptSerializer().Deserialize<SpCfg>(File.ReadAllText(file,Encoding.UTF8))??new SpCfg(); }
   catch{ c=new SpCfg(); }
   if(c.clientId==null)c.clientId=""; if(c.refresh==null)c.refresh="";
   // Background thread, so it does not keep the process alive; each call to Init starts another
   // loop.
   new Thread(Loop){IsBackground=true}.Start();
  }
  /// <summary>
  /// Writes UTF-8 without a BOM; write errors are ignored, so a new refresh token may then exist
  /// only in memory.
  /// </summary>
  static void SaveCfg(){ try{ File.WriteAllText(file,new JavaScriptSerializer().Serialize(c),new UTF8Encoding(false)); }catch{} }
  /// <summary>
  /// No access token is needed here, because EnsureToken can get one from the refresh token.
  /// </summary>
  public static bool Connected{ get{ lock(L) return c.clientId.Length>0&&c.refresh.Length>0; } }
  static string Redirect{ get{ return "http://127.0.0.1:"+port+"/spotify/callback"; } }
  /// <summary>
  /// Polling stops 20 seconds after the last call, so consumers must keep calling this.
  /// </summary>
  public static void Want(){ wantAt=DateTime.UtcNow; }

  /// <summary>
  /// Base64url without padding, the form PKCE uses: 48 bytes give 64 characters and 16 bytes give
  /// 22.
  /// </summary>
  static string B64(byte[] b){ return Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_'); }
  static string Rnd(int n){ byte[] b=new byte[n]; using(RandomNumberGenerator r=RandomNumberGenerator.Create()) r.GetBytes(b); return B64(b); }

  // PKCE: Spotify accepts a public client as long as the verifier matches what the
  // authorize URL announced, so there is no client secret to bundle into the program.
  public static string BeginLogin(string clientId)
  {
   clientId=(clientId??"").Trim();
   // Anything but 32 hex digits returns null, so only hex reaches the unescaped client_id
   // parameter.
   if(!Regex.IsMatch(clientId,"^[0-9a-fA-F]{32}$")) return null;
   string chal;
   lock(L)
   {
    // A different client id drops tokens issued to the old one. Calling again also replaces the
    // pending verifier, which voids any earlier link.
    if(c.clientId!=clientId){ c.clientId=clientId; c.refresh=""; access=""; }
    SaveCfg();
    pendVerifier=Rnd(48); pendState=Rnd(16); pendAt=DateTime.UtcNow;
    // S256 challenge: SHA-256 of the ASCII verifier, base64url-encoded; Spotify later checks it
    // against the code_verifier that Callback sends.
    using(var h=SHA256.Create()) chal=B64(h.ComputeHash(Encoding.ASCII.GetBytes(pendVerifier)));
   }
   return "https://accounts.spotify.com/authorize?response_type=code&client_id="+clientId
         +"&scope="+Uri.EscapeDataString(Scopes)+"&redirect_uri="+Uri.EscapeDataString(Redirect)
         +"&code_challenge_method=S256&code_challenge="+chal+"&state="+pendState;
  }

  public static bool HasClientId{ get{ lock(L)return c.clientId.Length>0; } }
  public static string ClientId{ get{ lock(L)return c.clientId; } }

  public static string Callback(string code,string state,string error)
  {
   string verifier;
   lock(L)
   {
    // Checked before the error parameter, so a stale or mismatched callback does not consume the
    // pending login.
    if(pendState.Length==0||state!=pendState||(DateTime.UtcNow-pendAt).TotalMinutes>15)
      return Page("Link expired","Start the Spotify connection from the wallpaper again.");
    // Pending values are cleared before the exchange, so a repeated callback gets the expired page
    // even if this exchange fails.
    verifier=pendVerifier; pendState=""; pendVerifier="";
   }
   // The error text from Spotify is HTML-encoded because Page inserts its arguments as they are.
   if(!String.IsNullOrEmpty(error)) return Page("Spotify is not connected",error=="access_denied"?"Sign-in cancelled.":("Spotify replied: "+WebUtility.HtmlEncode(error)));
   if(String.IsNullOrEmpty(code)) return Page("Spotify is not connected","Spotify did not send a sign-in code.");
   string r=TokenRequest("grant_type=authorization_code&code="+Uri.EscapeDataString(code)+"&redirect_uri="+Uri.EscapeDataString(Redirect)+"&client_id="+Uri.EscapeDataString(ClientId)+"&code_verifier="+Uri.EscapeDataString(verifier));
   if(r!=null) return Page("Spotify is not connected",WebUtility.HtmlEncode(r));
   // Polling starts at once and any earlier rate-limit pause is lifted.
   wantAt=DateTime.UtcNow; pauseUntil=DateTime.MinValue;
   return Page("Spotify connected","You can close this tab and go back to your desktop.");
  }
  static string Page(string h,string t){ return "<!doctype html><meta charset=utf-8><title>Lanvenia</title>"
   +"<body style=\"margin:0;height:100vh;display:grid;place-items:center;background:#0b0b0d;color:#fff;font:16px Segoe UI,sans-serif\">"
   +"<div style=\"text-align:center\"><div style=\"font-size:28px;font-weight:700;margin-bottom:10px\">"+h+"</div><div style=\"opacity:.7\">"+t+"</div></div>"; }

  /// <summary>
  /// The client id is kept, so reconnecting needs only a new sign-in.
  /// </summary>
  public static void Disconnect()
  {
   lock(L){ c.refresh=""; access=""; accessExp=DateTime.MinValue; ok=false; uri=""; queue=new List<SpItem>(); SaveCfg(); }
  }

  // Returns null on success, a human-readable reason otherwise.
  static string TokenRequest(string form)
  {
   try
   {
    // This setting is process-wide and affects every request, not only this one.
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    var req=(HttpWebRequest)WebRequest.Create("https://accounts.spotify.com/api/token");
    req.Method="POST"; req.ContentType="application/x-www-form-urlencoded"; req.UserAgent="Lanvenia/1.0"; req.Timeout=20000;
    byte[] b=Encoding.ASCII.GetBytes(form); req.ContentLength=b.Length;
    using(var s=req.GetRequestStream()) s.Write(b,0,b.Length);
    string body; using(var resp=req.GetResponse()) using(var rd=new StreamReader(resp.GetResponseStream(),Encoding.UTF8)) body=rd.ReadToEnd();
    var o=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(body);
    // A refresh response may omit refresh_token; the stored one is then kept.
    string tok=S(o,"access_token"), rt=S(o,"refresh_token"); double ei=N(o,"expires_in");
    if(tok.Length==0) return "Spotify did not grant access";
    // expires_in 3600 gives an expiry 3540 s from now; if it is missing, max(60,0)-60 gives 0, so
    // the next call refreshes again.
    lock(L){ access=tok; accessExp=DateTime.UtcNow.AddSeconds(Math.Max(60,ei)-60); if(rt.Length>0){ c.refresh=rt; SaveCfg(); } }
    return null;
   }
   catch(WebException wex)
   {
    string body="";
    var resp=wex.Response as HttpWebResponse;
    if(resp!=null){ try{ using(var rd=new StreamReader(resp.GetResponseStream(),Encoding.UTF8))body=rd.ReadToEnd(); }catch{} }
    // invalid_grant means the refresh token is unusable; clearing it makes Connected false and
    // stops polling.
    if(body.Contains("invalid_grant")){ lock(L){ c.refresh=""; access=""; SaveCfg(); } return "Spotify access expired, connect again"; }
    if(body.Contains("invalid_client")) return "Spotify did not recognise the Client ID. Check it at developer.spotify.com";
    return "Spotify did not respond: "+(resp!=null?((int)resp.StatusCode)+" ":"")+wex.Message;
   }
   catch(Exception ex){ return ex.Message; }
  }

  static readonly object R=new object();   // one refresh at a time: a second one with the same refresh token is refused
  /// <summary>
  /// Returns true for a cached valid token; otherwise it refreshes while holding R, so a second
  /// caller waits and then finds the new token in the L check. A failure reason goes to err.
  /// </summary>
  static bool EnsureToken()
  {
   string rt, cid;
   lock(R)
   {
   lock(L)
   {
    if(access.Length>0 && DateTime.UtcNow<accessExp) return true;
    rt=c.refresh; cid=c.clientId;
   }
   // With no refresh token it returns false, which Api reports as 401.
   if(rt.Length==0||cid.Length==0) return false;
   string r=TokenRequest("grant_type=refresh_token&refresh_token="+Uri.EscapeDataString(rt)+"&client_id="+Uri.EscapeDataString(cid));
   if(r!=null) err=r;
   return r==null;
   }
  }

  // Returns the HTTP status (0 = could not reach Spotify) and the response body.
  static int Api(string method,string path,string json,out string body)
  {
   body="";
   // One retry after a token refresh.
   for(int pass=0;pass<2;pass++)
   {
    if(!EnsureToken()) return 401;
    string tok; lock(L)tok=access;
    try
    {
     ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
     var req=(HttpWebRequest)WebRequest.Create("https://api.spotify.com/v1"+path);
     req.Method=method; req.UserAgent="Lanvenia/1.0"; req.Timeout=15000;
     req.Headers["Authorization"]="Bearer "+tok;
     // For non-GET requests the headers are set even when the body is empty; a length of 0 skips
     // opening the stream.
     if(method!="GET")
     {
      byte[] b=Encoding.UTF8.GetBytes(json??"");
      req.ContentType="application/json"; req.ContentLength=b.Length;
      if(b.Length>0) using(var s=req.GetRequestStream()) s.Write(b,0,b.Length);
     }
     using(var resp=(HttpWebResponse)req.GetResponse())
     {
      using(var rd=new StreamReader(resp.GetResponseStream(),Encoding.UTF8)) body=rd.ReadToEnd();
      return (int)resp.StatusCode;
     }
    }
    catch(WebException wex)
    {
     var resp=wex.Response as HttpWebResponse;
     // No response means a network failure or timeout, reported as 0.
     if(resp==null) return 0;
     int code=(int)resp.StatusCode;
     try{ using(var rd=new StreamReader(resp.GetResponseStream(),Encoding.UTF8)) body=rd.ReadToEnd(); }catch{}
     // On the first 401 the cached token is dropped so the second pass refreshes it; a second 401
     // is returned.
     if(code==401 && pass==0){ lock(L)access=""; continue; }
     // Retry-After is read as seconds and clamped to 5..600, 30 if absent or not a number; e.g.
     // "2" pauses for 5 s. Commands still go through during the pause.
     if(code==429){ int s; if(!int.TryParse(resp.Headers["Retry-After"],out s))s=30; pauseUntil=DateTime.UtcNow.AddSeconds(Math.Min(600,Math.Max(5,s))); }
     return code;
    }
   }
   return (int)HttpStatusCode.Unauthorized;
  }

  /// <summary>
  /// Missing or null keys give "". JSON booleans become "True" or "False" through ToString, which
  /// is why callers compare with "True".
  /// </summary>
  static string S(Dictionary<string,object> o,string k){ object v; return (o!=null&&o.TryGetValue(k,out v)&&v!=null)?v.ToString():""; }
  /// <summary>
  /// Missing or non-numeric values give 0.
  /// </summary>
  static double N(Dictionary<string,object> o,string k){ try{ object v; return (o!=null&&o.TryGetValue(k,out v)&&v!=null)?Convert.ToDouble(v,CultureInfo.InvariantCulture):0; }catch{return 0;} }
  /// <summary>
  /// D and A return null for missing keys or wrong types and accept a null dictionary, so lookup
  /// chains never throw.
  /// </summary>
  static Dictionary<string,object> D(Dictionary<string,object> o,string k){ object v; return (o!=null&&o.TryGetValue(k,out v))?(v as Dictionary<string,object>):null; }
  static System.Collections.IEnumerable A(Dictionary<string,object> o,string k){ object v; return (o!=null&&o.TryGetValue(k,out v))?(v as System.Collections.IEnumerable):null; }
  /// <summary>
  /// A parse error returns null; the higher limit lets large replies deserialize.
  /// </summary>
  static Dictionary<string,object> J(string s){ try{ var j=new JavaScriptSerializer();j.MaxJsonLength=20000000;return j.Deserialize<Dictionary<string,object>>(s);}catch{return null;} }

  /// <summary>
  /// Falls back to the show name when there are no artists; returns "" if neither exists.
  /// </summary>
  static string Artists(Dictionary<string,object> item)
  {
   var l=new List<string>();
   var arr=A(item,"artists"); if(arr!=null) foreach(var a in arr){ string n=S(a as Dictionary<string,object>,"name"); if(n.Length>0)l.Add(n); }
   if(l.Count==0){ var show=D(item,"show"); if(show!=null)l.Add(S(show,"name")); }
   return String.Join(", ",l.ToArray());
  }
  /// <summary>
  /// Picks the widest and narrowest https images; a missing width counts as 0. E.g. widths 640, 300
  /// and 64 give big=640 and small=64.
  /// </summary>
  static void Images(Dictionary<string,object> o,out string big,out string small)
  {
   big=""; small=""; double bw=-1,sw=1e9;
   var arr=A(o,"images");
   if(arr!=null) foreach(var im in arr){ var m=im as Dictionary<string,object>; string u=S(m,"url"); double w=N(m,"width");
    // Only https image URLs are accepted.
    if(!u.StartsWith("https://")) continue;
    if(w>bw){bw=w;big=u;} if(w<sw){sw=w;small=u;} }
  }

  static void Loop()
  {
   while(true)
   {
    try
    {
     // Any exception is kept in err, and the loop sleeps two seconds each round either way.
     if(!Connected) ok=false;
     else if((DateTime.UtcNow-wantAt).TotalSeconds<20 && DateTime.UtcNow>pauseUntil) PollOnce();
    }
    catch(Exception ex){ err=ex.Message; }
    Thread.Sleep(2000);
   }
  }

  static void PollOnce()
  {
   string body;
   int code=Api("GET","/me/player?additional_types=track,episode",null,out body);
   // 204 or an empty body means nothing is playing: ok stays true but uri is empty, so Fresh and
   // Snap report false.
   if(code==204 || (code==200 && body.Trim().Length==0))
   { lock(L){ ok=true; at=DateTime.UtcNow; uri=""; playing=false; title=""; devId=""; devName=""; } return; }
   if(code!=200)
   {
    lock(L)ok=false;
    // Other status codes leave the previous err unchanged.
    if(code==401)err="Please connect Spotify again"; else if(code==403)err="Spotify refused: the app owner needs Premium";
    return;
   }
   var o=J(body); if(o==null){ok=false;return;}
   // A missing item or device gives nulls that the helpers turn into empty fields.
   var item=D(o,"item"); var dev=D(o,"device"); var alb=D(item,"album")??D(item,"show");
   string big,small; Images(alb,out big,out small);
   string u=S(item,"uri");
   lock(L)
   {
    ok=true; at=DateTime.UtcNow; err="";
    playing=S(o,"is_playing")=="True"; posMs=N(o,"progress_ms");
    uri=u; title=S(item,"name"); artist=Artists(item); album=S(alb,"name"); durMs=N(item,"duration_ms");
    art=big; devId=S(dev,"id"); devName=S(dev,"name"); devType=S(dev,"type");
   }
   // Checks the library once per track; a failed check leaves likedFor unchanged so the next poll
   // tries again.
   if(u.Length>0 && u!=likedFor && u.StartsWith("spotify:track:"))
   {
    string b2; int c2=Api("GET","/me/library/contains?uris="+Uri.EscapeDataString(u),null,out b2);
    if(c2==200){ lock(L){ likedFor=u; likedKnown=true; liked=b2.Contains("true"); } }
   }
   else if(!u.StartsWith("spotify:track:")) { lock(L){ likedKnown=false; likedFor=u; } }

   // The queue is refetched when the track changes or after 25 s; Cmd resets queueAt to force a
   // fetch.
   if(u!=queueFor || (DateTime.UtcNow-queueAt).TotalSeconds>25)
   {
    string b3; int c3=Api("GET","/me/player/queue",null,out b3);
    if(c3==200)
    {
     var q=new List<SpItem>();
     var arr=A(J(b3),"queue");
     if(arr!=null) foreach(var it in arr){ var m=it as Dictionary<string,object>; if(m==null)continue;
      string b,s2; Images(D(m,"album")??D(m,"show"),out b,out s2);
      // Keeps at most six entries; a failed request keeps the old queue.
      q.Add(new SpItem{uri=S(m,"uri"),title=S(m,"name"),artist=Artists(m),img=s2.Length>0?s2:b}); if(q.Count>=6)break; }
     lock(L){ queue=q; queueFor=u; queueAt=DateTime.UtcNow; }
    }
   }
  }

  // Only a result from the last few seconds counts.
  public static bool Fresh{ get{ lock(L)return ok && uri.Length>0 && (DateTime.UtcNow-at).TotalSeconds<8; } }
  public static bool OnThisPc{ get{ lock(L)return OnThisPcNoLock(); } }

  /// <summary>
  /// Converts milliseconds to seconds, e.g. posMs 90500 gives 90.5. The outputs are filled even
  /// when the return value is false.
  /// </summary>
  public static bool Snap(out string t,out string a,out string al,out string img,out bool pl,out double ps,out double du,out DateTime when)
  {
   lock(L)
   {
    t=title;a=artist;al=album;img=art;pl=playing;ps=posMs/1000;du=durMs/1000;when=at;
    return ok && uri.Length>0 && (DateTime.UtcNow-at).TotalSeconds<8;
   }
  }

  // Error string on failure, null on success.
  public static string Cmd(string cmd,string arg)
  {
   // Every branch maps its HTTP status to a message at the end; codes from 200 to 299 mean
   // success.
   if(!Connected) return "Spotify API is not connected";
   string body=""; int code=-1;
   if(cmd=="toggle")
   {
    // Toggles from the last polled state and flips it locally on success, so readers see the
    // change before the next poll.
    bool p; lock(L)p=playing;
    code=Api("PUT",p?"/me/player/pause":"/me/player/play","",out body);
    if(code>=200&&code<300) lock(L)playing=!p;
   }
   else if(cmd=="play") code=Api("PUT","/me/player/play","",out body);
   else if(cmd=="pause") code=Api("PUT","/me/player/pause","",out body);
   else if(cmd=="next") code=Api("POST","/me/player/next","",out body);
   else if(cmd=="prev") code=Api("POST","/me/player/previous","",out body);
   else if(cmd=="like"||cmd=="unlike")
   {
    string u; lock(L)u=uri;
    if(!u.StartsWith("spotify:track:")) return "Not a track";
    code=Api(cmd=="like"?"PUT":"DELETE","/me/library?uris="+Uri.EscapeDataString(u),"",out body);
    if(code>=200&&code<300) lock(L){ liked=(cmd=="like"); likedKnown=true; likedFor=u; }
   }
   else if(cmd=="dev")
   {
    // Only 1 to 80 letters and digits are allowed, since the id is put straight into the JSON
    // body.
    if(!Regex.IsMatch(arg??"","^[A-Za-z0-9]{1,80}$"))return "no such device";
    code=Api("PUT","/me/player","{\"device_ids\":[\""+arg+"\"],\"play\":true}",out body);
   }
   else if(cmd=="seek")
   {
    // Position in milliseconds; non-numeric or negative values are rejected before any request.
    int p; if(!int.TryParse(arg,out p)||p<0)return "bad position";
    code=Api("PUT","/me/player/seek?position_ms="+p,"",out body);
   }
   else return "unknown command";
   // Runs after failures too, so the next loop round polls and refetches the queue.
   wantAt=DateTime.UtcNow;
   lock(L)queueAt=DateTime.MinValue;
   if(code>=200&&code<300)return null;
   if(code==0)return "Cannot reach Spotify";
   if(code==401)return "Please connect Spotify again";
   if(code==403)return "Spotify refused: playback control needs Premium";
   if(code==404)return "Spotify found no device to play on. Open Spotify on your phone or PC";
   if(code==429)return "Spotify asks to wait a little";
   return "Spotify returned error "+code;
  }

  /// <summary>
  /// Always returns JSON with ok=true; the list is empty when disconnected or the request fails,
  /// and devices without an id are left out.
  /// </summary>
  public static string Devices()
  {
   var list=new List<object>();
   if(Connected)
   {
    string b; int code=Api("GET","/me/player/devices",null,out b);
    var arr=code==200?A(J(b),"devices"):null;
    if(arr!=null) foreach(var d in arr){ var m=d as Dictionary<string,object>; if(m==null||S(m,"id").Length==0)continue;
     list.Add(new Dictionary<string,object>{{"id",S(m,"id")},{"name",S(m,"name")},{"type",S(m,"type")},{"on",S(m,"is_active")=="True"}}); }
   }
   var o=new Dictionary<string,object>();
   o["ok"]=true; o["on"]=Connected;
   o["devices"]=list;
   return new JavaScriptSerializer().Serialize(o);
  }

  // Extra fields the poll learned.
  public static Dictionary<string,object> Extra(bool apiSrc)
  {
   // The queue, liked and dev fields are filled only while the poll result is under 8 s old, as in
   // Fresh; queue gives at most three entries. devType is given in every case.
   lock(L)
   {
    var q=new List<object>(); foreach(var s in queue){ q.Add(new Dictionary<string,object>{{"t",s.title},{"a",s.artist},{"img",s.img}}); if(q.Count>=3)break; }
    bool f=ok && uri.Length>0 && (DateTime.UtcNow-at).TotalSeconds<8;
    return new Dictionary<string,object>{
      {"api",c.clientId.Length>0 && c.refresh.Length>0}, {"apiErr",err},
      {"liked",f && likedKnown && liked}, {"canLike",f && likedKnown},
      {"queue",f?q:new List<object>()}, {"dev",f && apiSrc && !OnThisPcNoLock()?devName:""}, {"devType",devType}};
   }
  }

  /// <summary>
  /// The caller must hold L; matches the device name to the machine name, ignoring case.
  /// </summary>
  static bool OnThisPcNoLock()
  {
   return String.Equals(devName,Environment.MachineName,StringComparison.OrdinalIgnoreCase);
  }
 }
}
