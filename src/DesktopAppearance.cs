/*
 * Stores a desktop palette and light/dark mode in a small JSON file under a given folder and turns
 * the current choice into a fixed set of drawing colors. Loading and saving share one whitelist,
 * so Current always holds schema 1 with a known palette and mode.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
sealed class DesktopAppearanceSettings { public int schema { get; set; } public string palette { get; set; } public string mode { get; set; }
 /// <summary>
 /// Comparison is exact and case-sensitive, so "Dark" or a null value fails.
 /// </summary>
 internal static bool Valid(string palette,string mode){ return (palette=="classic"||palette=="ocean"||palette=="graphite")&&(mode=="light"||mode=="dark"); }
 internal static DesktopAppearanceSettings Defaults(){ return new DesktopAppearanceSettings{schema=1,palette="classic",mode="light"}; } }
sealed class DesktopAppearanceStore { readonly string path; internal DesktopAppearanceSettings Current { get; private set; }
 /// <summary>
 /// Defaults stay in place unless the file exists, is at most 4096 bytes, parses, has schema 1 and
 /// passes Valid. Exceptions raised while loading are swallowed.
 /// </summary>
 internal DesktopAppearanceStore(string root){ path=Path.Combine(root,"DesktopAppearance.json"); Current=DesktopAppearanceSettings.Defaults(); try{ if(File.Exists(path)&&new FileInfo(path).Length<=4096){ var value=new JavaScriptSerializer().Deserialize<DesktopAppearanceSettings>(File.ReadAllText(path)); if(value!=null&&value.schema==1&&DesktopAppearanceSettings.Valid(value.palette,value.mode))Current=value; } }catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}catch(FormatException){}catch(OverflowException){}catch(Exception){} }
 /// <summary>
 /// The JSON is written without a byte-order mark to a ".new" file. That file then replaces the
 /// existing one, or is moved into place on first save. Current changes only after the file step
 /// succeeds.
 /// </summary>
 internal void Save(string palette,string mode){ if(!DesktopAppearanceSettings.Valid(palette,mode)) throw new ArgumentException("Unknown desktop appearance."); var value=new DesktopAppearanceSettings{schema=1,palette=palette,mode=mode}; Directory.CreateDirectory(Path.GetDirectoryName(path)); string tmp=path+".new"; File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(value),new UTF8Encoding(false)); if(File.Exists(path))File.Replace(tmp,path,null); else File.Move(tmp,path); Current=value; }
}
sealed class DesktopAppearanceColors { internal Color Surface,Ink,Muted,Sidebar,Accent,OnAccent,Line; static Color C(string value){return ColorTranslator.FromHtml(value);}
 /// <summary>
 /// Null falls back to defaults, and an unknown palette uses the last table. Each table's seven
 /// entries map in order to the fields assigned at the end.
 /// </summary>
 internal static DesktopAppearanceColors For(DesktopAppearanceSettings value){ value=value??DesktopAppearanceSettings.Defaults(); bool dark=value.mode=="dark"; string[] p; if(value.palette=="ocean") p=dark?new[]{"#18333f","#e4f6f7","#a1c5cd","#0a1b23","#66d2c5","#132641","#31505c"}:new[]{"#ffffff","#183b49","#4b6a72","#123b4b","#066b70","#ffffff","#d9e8eb"}; else if(value.palette=="graphite") p=dark?new[]{"#25282f","#f1eee7","#b9b2a7","#111318","#dfb473","#132641","#42444a"}:new[]{"#fffefa","#34343b","#696258","#292b30","#855520","#ffffff","#e5dfd5"}; else p=dark?new[]{"#1e2b3e","#edf3fc","#a3b1c6","#0d1726","#e58da8","#132641","#34445d"}:new[]{"#ffffff","#1b304b","#58697f","#132641","#9b2947","#ffffff","#dfe5ee"}; return new DesktopAppearanceColors{Surface=C(p[0]),Ink=C(p[1]),Muted=C(p[2]),Sidebar=C(p[3]),Accent=C(p[4]),OnAccent=C(p[5]),Line=C(p[6])}; } }
