/*
 * Entry point and install driver for the demo setup. Main refuses anything but a 64-bit process,
 * runs ProductDetector.Detect once, then dispatches on its arguments: a console install for one
 * year, a JSON inspection dump, preview screenshots, or the interactive SetupForm.
 * SetupController.Install re-inspects each chosen product, groups them by year, and extracts the
 * embedded zip package matching Program.Version, year and runtime through InstallerEngine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace GeoDraftSheets.Setup {
 internal static class Program {
  /// <summary>
  /// Evaluated once, when the type is initialized. It decides the install scope passed to
  /// InstallerEngine and the Scope reported by --inspect.
  /// </summary>
  internal static bool IsElevated { get; } = HasAdministratorToken();
  public const string SetupTitle = "ГеоДрафт · Демо на 15 дней · ";
  /// <summary>
  /// Three-part assembly version. It is also part of every embedded package resource name.
  /// </summary>
  public static string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }
  static bool HasAdministratorToken() { using (var identity=WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
   [STAThread]
   static int Main(string[] args) {
    // With any arguments, errors go to stderr as full exception text. Without arguments, only the
    // message is shown in a dialog. Both paths return 1.
    try {
     if(!Environment.Is64BitOperatingSystem || !Environment.Is64BitProcess) throw new PlatformNotSupportedException("Этот установщик предназначен для Windows x64.");
     Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      // Detection runs before the arguments are read, so every mode, including preview, sees the
      // real installs.
      var detected=ProductDetector.Detect();
      if(args.Length==2 && args[0]=="--install-year"){
       int installYear; if(!int.TryParse(args[1],out installYear) || installYear<2024 || installYear>2027) throw new ArgumentException("Укажите год AutoCAD от 2024 до 2027.");
       // Installs every supported product of that year. Fails if there is none, or if the year
       // lies outside 2024 to 2027.
       var selectedForYear=detected.Where(product=>product.Supported && product.Year==installYear).ToList(); if(selectedForYear.Count==0) throw new InvalidOperationException("Не найдена поддерживаемая установка AutoCAD/Civil 3D "+installYear+".");
       SetupController.Install(selectedForYear,Console.WriteLine); return 0;
      }
      if(args.Length==2 && args[0]=="--inspect"){
       // Writes the version, scope, detection results and embedded resource names as JSON to the
       // given file.
       File.WriteAllText(Path.GetFullPath(args[1]),new JavaScriptSerializer().Serialize(new{Version,Architecture="x64",Scope=IsElevated?"machine":"user",results=detected,resources=Assembly.GetExecutingAssembly().GetManifestResourceNames()}),Encoding.UTF8);
       return 0;
      }
      // Renders three screenshots into the folder: the real detection, an empty list, and fixed
      // sample products covering the supported and LT cases.
      if(args.Length==2 && args[0]=="--preview"){
       string output=Path.GetFullPath(args[1]); Directory.CreateDirectory(output);
       using(var form=new SetupForm(detected,true)){ form.CapturePreview(Path.Combine(output,"setup-detected.png")); }
       using(var empty=new SetupForm(new List<DetectedProduct>(),true)){ empty.CapturePreview(Path.Combine(output,"setup-empty.png")); }
       var examples=new List<DetectedProduct>{
        new DetectedProduct{Name="Autodesk Civil 3D 2027 — Русский",Year=2027,HostVersion="13.9 / AutoCAD 26.0",Runtime="net10.0-windows",InstallPath=@"C:\Program Files\Autodesk\AutoCAD 2027",InstalledPluginVersion="0.4.1",Supported=true,Selected=true},
        new DetectedProduct{Name="AutoCAD 2025 — Русский",Year=2025,HostVersion="25.0",Runtime="net8.0-windows",InstallPath=@"D:\Программы\Autodesk\AutoCAD 2025",InstalledPluginVersion="Не установлен",Supported=true,Selected=true},
        new DetectedProduct{Name="AutoCAD LT 2026",Year=2026,HostVersion="25.1",InstallPath=@"C:\Program Files\Autodesk\AutoCAD LT 2026",Problem="AutoCAD LT не поддерживает этот плагин .NET."}
       };
       using(var example=new SetupForm(examples,true)){ example.CapturePreview(Path.Combine(output,"setup-examples.png")); }
       return 0;
      }
      // Any other argument combination, including a single argument, is rejected.
      if(args.Length!=0) throw new ArgumentException("Неизвестные параметры установщика.");
      Application.Run(new SetupForm(detected,false)); return 0;
     } catch(Exception ex){ if(args.Length!=0){Console.Error.WriteLine(ex); return 1;} MessageBox.Show(ex.Message,"ГеоДрафт · Установка",MessageBoxButtons.OK,MessageBoxIcon.Error); return 1; }
   }
 }
 public static class SetupController {
  /// <summary>
  /// Rejects an empty selection. It returns one entry per installed year, as returned by
  /// InstallerEngine.InstallScoped.
  /// </summary>
  public static List<string> Install(IEnumerable<DetectedProduct> products,Action<string> log) {
   var selected=products.ToList(); if(selected.Count==0) throw new InvalidOperationException("Выберите AutoCAD или Civil 3D для установки.");
   var asm=Assembly.GetExecutingAssembly();
   // Re-inspects each folder so that a change since detection is caught before anything is
   // written. This includes a non-demo plugin that now makes the product unsupported. Year and
   // Runtime must still match.
   foreach(var original in selected){ var current=ProductDetector.FromFolder(original.InstallPath); if(!original.Supported || current==null || !current.Supported || current.Year!=original.Year || current.Runtime!=original.Runtime) throw new InvalidOperationException("Изменилась или не поддерживается установка "+original.Name+". Обновите список программ."); }
   var byYear=selected.GroupBy(p=>p.Year).ToList();
   // All products of a year share one package, so they must agree on the runtime. Every year's
   // package is checked for before any install starts.
   foreach(var group in byYear){ if(group.Select(p=>p.Runtime).Distinct().Count()!=1) throw new InvalidOperationException("Для одного года AutoCAD нельзя одновременно установить пакеты разных сред .NET. Выберите один вариант."); if(!asm.GetManifestResourceNames().Contains(ResourceName(group.First()))) throw new InvalidDataException("В установщике отсутствует пакет для "+group.Key+"."); }
   var installed=new List<string>(); string appDataRoot=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),programFilesRoot=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
   // Years install one at a time. If a later year fails, the error lists the years already
   // installed, which are kept.
   foreach(var group in byYear){ var first=group.First(); try{ log("Установка для: "+String.Join("; ",group.Select(p=>p.Name))+" ("+first.Runtime+")."); using(Stream z=asm.GetManifestResourceStream(ResourceName(first))) installed.Add(InstallerEngine.InstallScoped(z,first.Year,first.Runtime,Program.Version,appDataRoot,programFilesRoot,Program.IsElevated,log)); } catch(Exception ex){ throw new InvalidOperationException((installed.Count==0?"":"Уже установлены пакеты: "+String.Join("; ",installed)+". Они сохранены. ")+"Установка для "+first.Year+" остановлена: "+ex.Message,ex); } }
   return installed;
  }
  /// <summary>
  /// For example, version 1.2.3, year 2025 and runtime net8.0-windows give
  /// "Packages.GeoDraftSheets-1.2.3-2025-net8.0-windows.zip".
  /// </summary>
  static string ResourceName(DetectedProduct product){return "Packages.GeoDraftSheets-"+Program.Version+"-"+product.Year+"-"+product.Runtime+".zip";}
 }
}
