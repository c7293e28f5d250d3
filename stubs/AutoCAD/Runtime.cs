// Stand-in for the small AutoCAD .NET API namespaces Autodesk.AutoCAD.Runtime (command attributes,
// the extension-application contract, AutoCAD's exception), Autodesk.AutoCAD.Colors,
// Autodesk.AutoCAD.GraphicsInterface (font descriptor) and Autodesk.AutoCAD.Windows (palette set).
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>
    /// Members are numbered upward from zero here, so their numeric values differ from AutoCAD's
    /// ErrorStatus, where zero means OK.
    /// </summary>
    public enum ErrorStatus { KeyNotFound, DuplicateKey, DuplicateRecordName, WasErased, NullObjectId, AlreadyInDb, NotInDatabase, InvalidInput, FileNotFound, NotApplicable }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base("e" + status) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, None = 0xC8 }

    public sealed class Color
    {
        // RGB of ACI 0..9; other indexes are shown grey.
        private static readonly int[] Aci = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
        private Color(ColorMethod method, short index, int rgb) { ColorMethod = method; ColorIndex = index; rgbValue = rgb; }
        private readonly int rgbValue;
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red => (byte)(rgbValue >> 16);
        public byte Green => (byte)(rgbValue >> 8);
        public byte Blue => (byte)rgbValue;
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);
        public static Color FromColorIndex(ColorMethod method, short index) =>
            new Color(method, index, index >= 0 && index < Aci.Length ? Aci[index] : 0x808080);
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 256, red << 16 | green << 8 | blue);
        public override string ToString() => ColorMethod == ColorMethod.ByColor ? Red + "," + Green + "," + Blue : ColorMethod + " " + ColorIndex;
    }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily;
        }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8 }

    /// <summary>Keeps the palette's settings; the stand-in host has no window to show it in.</summary>
    public class PaletteSet : IDisposable
    {
        /// <summary>
        /// The command and tool id are dropped here, whereas AutoCAD uses the tool id to keep the
        /// palette's size and position between sessions.
        /// </summary>
        public PaletteSet(string name, string command, Guid toolId) { Name = name; }
        public string Name { get; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public PaletteSetStyles Style { get; set; }
        public bool Visible { get; set; }
        public int Count { get; private set; }
        /// <summary>
        /// This only counts the call and ignores the control and the resize flag, whereas AutoCAD
        /// hosts the control in a new palette.
        /// </summary>
        public void AddVisual(string name, System.Windows.Media.Visual control, bool bResizeContentToPaletteSize) => Count++;
        public void Dispose() => Visible = false;
    }
}
