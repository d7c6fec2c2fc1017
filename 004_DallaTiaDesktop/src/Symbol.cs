using Avalonia.Media;

namespace DallaTia.Desktop;

/// <summary>
/// The desktop app's button glyphs, as path geometry on a 24-unit square: one
/// vector that scales with the interface font, instead of emoji only some
/// platforms draw.
/// </summary>
public static class Symbol
{
    // Player transport: a solid triangle, two bars, a square, and a triangle
    // against a bar.
    public static readonly Geometry Play = Geometry.Parse("M6 3 L21 12 L6 21 Z");
    public static readonly Geometry Pause = Geometry.Parse("M5 3 H10 V21 H5 Z M14 3 H19 V21 H14 Z");
    public static readonly Geometry Stop = Geometry.Parse("M4 4 H20 V20 H4 Z");
    public static readonly Geometry Next = Geometry.Parse("M4 4 L15 12 L4 20 Z M16 4 H20 V20 H16 Z");

    // Repeat track: two arrows around a ring, with a "1".
    public static readonly Geometry RepeatOne = Geometry.Parse("M4 11 V5 H17 V2 L21 6 L17 10 V7 H6 V11 Z M20 13 V19 H7 V22 L3 18 L7 14 V17 H18 V13 Z M11 9 H13 V15 H11 Z M11 9 L9 10.5 L9.8 11.6 L11 10.7 Z");

    // Volume: a speaker with two sound arcs, or with a cross when muted.
    public static readonly Geometry Sound = Geometry.Parse("M2 9 H6 L12 4 V20 L6 15 H2 Z M14.5 8 C16.8 10 16.8 14 14.5 16 L13.5 14.8 C15 13.4 15 10.6 13.5 9.2 Z M17.5 5 C21.7 8.8 21.7 15.2 17.5 19 L16.5 17.8 C19.8 14.7 19.8 9.3 16.5 6.2 Z");
    public static readonly Geometry Muted = Geometry.Parse("M2 9 H6 L12 4 V20 L6 15 H2 Z M14.5 9.2 L15.7 8 L18.5 10.8 L21.3 8 L22.5 9.2 L19.7 12 L22.5 14.8 L21.3 16 L18.5 13.2 L15.7 16 L14.5 14.8 L17.3 12 Z");

    // Song ordering: filled arrowheads.
    public static readonly Geometry Up = Geometry.Parse("M12 5 L21 19 H3 Z");
    /// <summary>
    /// Mirror of Up about the horizontal midline.
    /// </summary>
    public static readonly Geometry Down = Geometry.Parse("M3 5 H21 L12 19 Z");

    // A singer's head and shoulders; a bulleted list.
    public static readonly Geometry Singer = Geometry.Parse("F1 M16.5 7.5 A4.5 4.5 0 1 1 16.49 7.4 Z M3 21 C3 15.5 7 13.5 12 13.5 C17 13.5 21 15.5 21 21 Z");
    public static readonly Geometry SetList = Geometry.Parse("M3 5 H6 V8 H3 Z M9 5.5 H21 V7.5 H9 Z M3 10.5 H6 V13.5 H3 Z M9 11 H21 V13 H9 Z M3 16 H6 V19 H3 Z M9 16.5 H21 V18.5 H9 Z");

    // Time fields: a stopwatch.
    public static readonly Geometry Stopwatch = Geometry.Parse("M20 13 A8 8 0 1 1 19.99 12.9 Z M18 13 A6 6 0 1 0 17.99 13.1 Z M10 1.5 H14 V3.5 H10 Z M11.2 8.5 H12.8 V13.5 H11.2 Z");

    // A microphone on its stand.
    public static readonly Geometry Microphone = Geometry.Parse("F1 M9 2 H15 V12 A3 3 0 0 1 9 12 Z M5.5 10 H7 V12 A5 5 0 0 0 17 12 V10 H18.5 V12 A6.5 6.5 0 0 1 12.75 18.45 V20.5 H16 V22 H8 V20.5 H11.25 V18.45 A6.5 6.5 0 0 1 5.5 12 Z");

    // A warning mark: an exclamation cut out of a triangle.
    public static readonly Geometry Warning = Geometry.Parse("F0 M12 2 L23 21 H1 Z M11 8.5 V15 H13 V8.5 Z M11 16.5 V18.5 H13 V16.5 Z");

    // A pair of beamed notes; a singer beside a plus.
    public static readonly Geometry Music = Geometry.Parse("F1 M8 4.5 L20 2 V5 L8 7.5 Z M8 4.5 H10 V17 H8 Z M18 2.5 H20 V15 H18 Z M9.5 17 A3 3 0 1 1 9.49 16.9 Z M19.5 15 A3 3 0 1 1 19.49 14.9 Z");
    public static readonly Geometry AddSinger = Geometry.Parse("F1 M13 8 A4 4 0 1 1 12.99 7.9 Z M1 21 C1 16 4.5 14 9 14 C13.5 14 17 16 17 21 Z M18.5 2.5 H20.5 V6 H24 V8 H20.5 V11.5 H18.5 V8 H15 V6 H18.5 Z");

    // Clean-up: a lid over a can; an eraser.
    public static readonly Geometry Bin = Geometry.Parse("F0 M9 2.5 H15 V4.5 H20 V6.5 H4 V4.5 H9 Z M5.5 8 H18.5 L17.3 21.5 H6.7 Z M9.2 10.5 H10.8 V19 H9.2 Z M13.2 10.5 H14.8 V19 H13.2 Z");
    public static readonly Geometry Eraser = Geometry.Parse("F0 M14 2.5 L21.5 10 L12 19.5 H7 L2.5 15 Z M8 9.5 L14.5 16 L13.4 17.1 L6.9 10.6 Z M3 21 H21 V22.5 H3 Z");

    // Storage: a disc with its shutter; a page; a folder.
    public static readonly Geometry Save = Geometry.Parse("F0 M3 3 H17 L21 7 V21 H3 Z M7 4.5 V9 H15 V4.5 Z M6.5 13 V19.5 H17.5 V13 Z");
    public static readonly Geometry File = Geometry.Parse("F0 M5 2 H14.5 L20 7.5 V22 H5 Z M6.8 3.8 V20.2 H18.2 V9.2 H12.8 V3.8 Z");
    /// <summary>
    /// The inner rectangle is cut out, leaving a folder outline.
    /// </summary>
    public static readonly Geometry Folder = Geometry.Parse("F0 M2 4.5 H9.5 L11.5 6.5 H22 V20 H2 Z M3.8 9.5 V18.2 H20.2 V9.5 Z");

    // To the top: an arrow up to a bar.
    public static readonly Geometry ToTop = Geometry.Parse("M4 2.5 H20 V4.5 H4 Z M12 6.5 L20 14.5 H15 V21.5 H9 V14.5 H4 Z");
}
