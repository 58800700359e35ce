/*
 * Checks paths in the Music library, and computes wrap-around playlist steps and clamped seek
 * positions.
 */
namespace HoopCore;
public static class HoopMusic{
/// <summary>
/// Empty segments are rejected, so a trailing slash or a doubled slash fails.
/// </summary>
public static string Path(string path,bool directory=false){if(path.Length is<1 or>2048|| (path!="Music"&&!path.StartsWith("Music/",StringComparison.Ordinal))|| path.Contains('\\')||path.Contains(':')||path.Any(char.IsControl)||path.Split('/').Any(p=>p is ""or "."or ".."||p.StartsWith('.')))throw new ArgumentException("请选择 Music 中的有效路径。");
if(!directory&&!new[]{".mp3",".m4a",".flac",".wav",".ogg",".oga",".opus",".aac"}.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant()))throw new ArgumentException("不是支持的音乐文件。");
return path;}
/// <summary>
/// Example: index 0, count 3, direction -1 gives ((-1 % 3) + 3) % 3 = 2, the last track.
/// </summary>
public static int Next(int index,int count,int direction)=>count>0&&direction is -1 or 1?((index+direction)%count+count)%count:throw new ArgumentException("播放列表为空或方向无效。");
/// <summary>
/// NaN or infinite values and negative durations throw instead of being clamped.
/// </summary>
public static double Position(double seconds,double duration)=>double.IsFinite(seconds)&&double.IsFinite(duration)&&duration>=0?Math.Clamp(seconds,0,duration):throw new ArgumentException("播放位置无效。");}
