namespace PhotoCore.Editor;

/// <summary>Shared, mutable options the active tool reads at gesture start (カラー/ブラシ/しきい値/磁性 など)。</summary>
public sealed class ToolOptions
{
    /// <summary>
    /// Colours are kept as hex strings in #RRGGBB form; nothing here checks the format, so the
    /// defaults show the shape readers can expect.
    /// </summary>
    public string Color = "#FF4D5E";
    /// <summary>
    /// Softness and opacity are fractions on the same scale, so 1.0 means fully opaque.
    /// </summary>
    public double BrushSize = 24, BrushSoftness = 0.3, BrushOpacity = 1.0;
    /// <summary>
    /// Tolerance is a fraction, so 0.12 reads as 12 percent; the magnet radius is in pixels.
    /// </summary>
    public double WandTolerance = 0.12, MagnetRadius = 14.0;
    /// <summary>魔法の杖: true=隣接のみ(連続) / false=画像全体から一致色を選択</summary>
    public bool WandContiguous = true;
    /// <summary>
    /// Shape and gradient kinds are plain string keys, so a misspelt value fails silently.
    /// </summary>
    public string ShapeKind = "rect", GradientKind = "linear", GradientFrom = "#000000", GradientTo = "#FFFFFF";
    /// <summary>複製スタンプ: true=間隔を保つ(別ソース座標を追従) / false=固定ソース</summary>
    public bool CloneAligned = true;
    /// <summary>ルーラー表示</summary>
    public bool ShowRulers = true;
    /// <summary>目盛りグリッド間隔(px)。</summary>
    public double GridStep = 50;
    /// <summary>目盛りグリッドへスナップ</summary>
    public bool Snap = true;
    /// <summary>ぼかし(feather)</summary>
    public double Feather;
    /// <summary>グラデーションを透明へフェード</summary>
    public bool GradientToTransparent;
    /// <summary>目盛りグリッド表示</summary>
    public bool ShowGrid;
    /// <summary>ペンの筆圧を使う</summary>
    public bool PenPressure = true;
    /// <summary>塗りつぶしの色</summary>
    public string ShapeFill = "#4C8DFF";
    /// <summary>図形の縁取り色(空なら無し)</summary>
    public string? ShapeStroke;
    /// <summary>図形の縁の太さ</summary>
    public double ShapeStrokeWidth = 8;
}
