/*
 * Finds installed AutoCAD and Civil 3D copies and judges whether each can take this plugin
 * package. Detect gathers candidates from the registry and from Program Files. Each candidate
 * passes through AddCandidate into Inspect, which reads acad.exe's version and architecture,
 * acmgd.dll and the runtime config. RefreshInstalled then marks products that already carry a
 * non-demo plugin install for their year. The result is one DetectedProduct per name and folder,
 * with Supported and Selected set only when no Problem was recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace GeoDraftSheets.Setup {
 public static class ProductDetector {
  /// <summary>
  /// Scans the 64-bit registry view of both the machine and the user hive. An access or security
  /// error drops the rest of that hive and moves on to the next one.
  /// </summary>
  public static List<DetectedProduct> Detect() {
   var results = new List<DetectedProduct>();
   foreach (var hive in new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser}) {
    try {
     using (var bas = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64)) {
      using (var acad = bas.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
        if (acad!=null) ReadAutodesk(acad,results,0);
      using (var u = bas.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
       // Moves on to the next hive. Entries from the Autodesk key of this hive are already in the
       // list.
       if (u==null) continue;
       foreach (var child in u.GetSubKeyNames()) using (var app=u.OpenSubKey(child)) {
        if (app==null) continue;
        AddCandidate(results,app.GetValue("DisplayName") as string,app.GetValue("InstallLocation") as string,app.GetValue("DisplayVersion") as string);
       }
      }
     }
    } catch(System.UnauthorizedAccessException){} catch(System.Security.SecurityException){}
   }
   // The folder scan only adds folders that no registry entry has already produced. SamePath
   // ignores case and trailing backslashes.
   var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Autodesk");
   if (Directory.Exists(root)) foreach (var folder in Directory.GetDirectories(root,"AutoCAD *")) {
    if (!results.Any(p=>SamePath(p.InstallPath,folder))) AddCandidate(results,"AutoCAD",folder,null);
   }
   // Keeps the first entry for each name and path pair, compared without regard to case. Products
   // are sorted by Year with the newest first, so products with an unknown year (0) come last, and
   // ties are sorted by name.
   return results.GroupBy(p=>p.Name+"|"+p.InstallPath,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).OrderByDescending(p=>p.Year).ThenBy(p=>p.Name).ToList();
  }
  /// <summary>
  /// Recurses through at most four levels of keys (depth 0 to 3). Every level is offered as a
  /// candidate, and keys without a CAD ProductName are dropped by AddCandidate.
  /// </summary>
  static void ReadAutodesk(RegistryKey key,List<DetectedProduct>results,int depth) {
   AddCandidate(results,key.GetValue("ProductName") as string,(key.GetValue("AcadLocation") as string)??(key.GetValue("InstallPath") as string),key.GetValue("Release") as string);
   if (depth>=3) return;
   foreach (var child in key.GetSubKeyNames()) using (var item=key.OpenSubKey(child)) if(item!=null) ReadAutodesk(item,results,depth+1);
  }
  static bool IsCadName(string name) { return !String.IsNullOrWhiteSpace(name) && (name.IndexOf("AutoCAD",StringComparison.OrdinalIgnoreCase)>=0 || name.IndexOf("Civil 3D",StringComparison.OrdinalIgnoreCase)>=0); }
  /// <summary>
  /// Accepts only names containing AutoCAD or Civil 3D and rejects Private Pack entries. The folder
  /// is unquoted, its environment variables are expanded, it is made absolute and its trailing
  /// separator is removed before acad.exe is checked. A path or access error still records the
  /// product, with a Problem and no inspection.
  /// </summary>
  static void AddCandidate(List<DetectedProduct> results,string name,string folder,string release) {
   if (!IsCadName(name) || String.IsNullOrWhiteSpace(folder) || name.IndexOf("Private Pack",StringComparison.OrdinalIgnoreCase)>=0) return;
   try {
    folder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder.Trim().Trim('"'))).TrimEnd(Path.DirectorySeparatorChar);
    if (!File.Exists(Path.Combine(folder,"acad.exe"))) return;
    results.Add(Inspect(folder,name,release));
   } catch(Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is System.Security.SecurityException) {
    results.Add(new DetectedProduct{Name=name,InstallPath=folder,Problem="Не удалось проверить файлы: "+ex.Message});
   }
  }
  /// <summary>
  /// Used for a folder picked by hand and to re-check products before install. A present C3D
  /// subfolder only changes the display name.
  /// </summary>
  public static DetectedProduct FromFolder(string folder) {
   if (String.IsNullOrWhiteSpace(folder)) return null;
   folder=Path.GetFullPath(folder);
   if (!File.Exists(Path.Combine(folder,"acad.exe"))) throw new InvalidOperationException("Выберите папку AutoCAD, в которой находится acad.exe. Civil 3D использует тот же исполняемый файл.");
   return Inspect(folder,Directory.Exists(Path.Combine(folder,"C3D"))?"AutoCAD / Civil 3D":"AutoCAD",null);
  }
  /// <summary>
  /// The year comes from acad.exe's product version. For example, 25.1 gives 2026. The problem
  /// checks run in order and only the first failing one is recorded.
  /// </summary>
  static DetectedProduct Inspect(string folder,string name,string productRelease) {
   string exe=Path.Combine(folder,"acad.exe"); var v=FileVersionInfo.GetVersionInfo(exe); int year=YearFromHost(v.ProductMajorPart,v.ProductMinorPart);
   // The year taken from the name only fills Year for display and sorting. The unsupported-version
   // Problem below is still set, because it recomputes the year from the file version.
   if (year==0){ var m=Regex.Match(name,@"\b20\d{2}\b"); if(m.Success) year=Int32.Parse(m.Value);}
   // If the registry release is missing or equals the file version, HostVersion is just the file
   // version. Otherwise both are joined, for example "13.9 / AutoCAD 26.0".
   var p=new DetectedProduct{Name=name,Year=year,InstallPath=folder,HostVersion=String.IsNullOrWhiteSpace(productRelease)||productRelease==v.FileVersion?v.FileVersion:productRelease+" / AutoCAD "+v.FileVersion};
   // 2024 is fixed to net48. Other years read acdbmgd.runtimeconfig.json, and 2027 additionally
   // requires net10.0-windows.
   if (!IsAmd64(exe)) p.Problem="Поддерживаются только продукты Autodesk x64.";
   else if (name.IndexOf("AutoCAD LT",StringComparison.OrdinalIgnoreCase)>=0) p.Problem="AutoCAD LT не поддерживает этот плагин .NET.";
   else if (YearFromHost(v.ProductMajorPart,v.ProductMinorPart)==0) p.Problem="Поддерживаются AutoCAD/Civil 3D 2024–2027.";
   else if (!File.Exists(Path.Combine(folder,"acmgd.dll"))) p.Problem="Не найден управляемый API AutoCAD (acmgd.dll).";
   else { try { p.Runtime=year==2024?"net48":ReadRuntime(Path.Combine(folder,"acdbmgd.runtimeconfig.json")); if(year==2027 && p.Runtime!="net10.0-windows") p.Problem="Для AutoCAD 2027 требуется среда .NET 10."; } catch(Exception ex){ p.Problem="Не удалось определить среду AutoCAD: "+ex.Message; } }
   // Must run before Supported is computed, because it can add a Problem.
   RefreshInstalled(p);
   p.Supported=String.IsNullOrEmpty(p.Problem); p.Selected=p.Supported;
   return p;
  }
  /// <summary>
  /// Only these four major and minor pairs are supported. Any other pair returns 0, which Inspect
  /// treats as unsupported.
  /// </summary>
  public static int YearFromHost(int major,int minor){ if(major==24&&minor==3)return 2024; if(major==25&&minor==0)return 2025; if(major==25&&minor==1)return 2026; if(major==26&&minor==0)return 2027; return 0; }
  /// <summary>
  /// Normalizes the tfm under runtimeOptions. For example, "net8.0" gives "net8.0-windows". A
  /// missing file, a missing section or any other tfm throws.
  /// </summary>
  public static string ReadRuntime(string configPath) {
   if (!File.Exists(configPath)) throw new FileNotFoundException("Отсутствует acdbmgd.runtimeconfig.json.");
   var root=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(configPath)); object runtime;
   if(!root.TryGetValue("runtimeOptions",out runtime)||!(runtime is Dictionary<string,object>)) throw new InvalidDataException("Некорректный runtimeconfig.json.");
   var dict=(Dictionary<string,object>)runtime; object tfm; var value=dict.TryGetValue("tfm",out tfm)?tfm as string:null;
   if(value=="net8.0"||value=="net8.0-windows") return "net8.0-windows"; if(value=="net10.0"||value=="net10.0-windows") return "net10.0-windows";
   throw new InvalidDataException("Неизвестная среда: "+(value??"tfm не указан")+". Автоматический выбор пакета остановлен.");
  }
  /// <summary>
  /// Checks the PE format: the DOS signature, the header offset stored at byte 60 (which must lie
  /// inside the file), then the PE signature and the x64 machine field. A file that is too short or
  /// malformed returns false rather than throwing.
  /// </summary>
  public static bool IsAmd64(string exe){ using(var fs=File.OpenRead(exe))using(var br=new BinaryReader(fs)){ if(fs.Length<64||br.ReadUInt16()!=0x5A4D)return false; fs.Position=60; int offset=br.ReadInt32(); if(offset<64||offset>fs.Length-6)return false; fs.Position=offset; return br.ReadUInt32()==0x00004550 && br.ReadUInt16()==0x8664; } }
  internal static void RefreshInstalled(DetectedProduct product){ RefreshInstalled(product,Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)); }
  /// <summary>
  /// Looks for the bundle of this year under both Program Files and the user profile. For example,
  /// a machine install plus a profile install gives "version · для всех (+ профиль version)". Any
  /// install not marked demo overwrites the Problem and clears Supported and Selected.
  /// </summary>
  internal static void RefreshInstalled(DetectedProduct product,string profileRoot,string programFilesRoot){ string machine=ReadInstalled(InstallerEngine.BundlePath(programFilesRoot,product.Year),product.Year); string profile=ReadInstalled(InstallerEngine.BundlePath(profileRoot,product.Year),product.Year); product.MachinePluginPresent = machine!=null; product.InstalledPluginVersion = machine==null ? (profile==null?"Не установлен":profile+" · профиль") : machine+" · для всех"+(profile==null?"":" (+ профиль "+profile+")"); if((machine!=null && !machine.EndsWith(" · демо",StringComparison.Ordinal)) || (profile!=null && !profile.EndsWith(" · демо",StringComparison.Ordinal))){ product.Problem="Для этого года уже установлена полная версия или другой пакет. Установка демо недоступна."; product.Selected=product.Supported=false; } }
  public static string InstalledVersion(int year){ var p=new DetectedProduct{Year=year}; RefreshInstalled(p); return p.InstalledPluginVersion; }
  /// <summary>
  /// Returns null when nothing exists at the path. A read failure yields a marker without the demo
  /// suffix, so RefreshInstalled also blocks the demo in that case.
  /// </summary>
  static string ReadInstalled(string path,int year){ if(!Directory.Exists(path) && !File.Exists(path)) return null; try{return InstallerEngine.ReadInstalledVersion(path,year).ToString(3)+(InstallerEngine.IsInstalledDemo(path)?" · демо":" · полная");}catch{return "Требуется проверка";} }
  static bool SamePath(string a,string b){return string.Equals(a.TrimEnd('\\'),b.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);}
 }
}
