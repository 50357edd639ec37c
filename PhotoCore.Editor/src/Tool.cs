namespace PhotoCore.Editor;

/// <summary>Nastroje platna v poradi panela nastrojov.</summary>
public enum Tool
{
    Move, Crop, SelectRect, SelectEllipse, Lasso, MagnetLasso, Wand, Brush, Eraser, Clone,
    Heal, Text, Shape, Eyedropper, Fill, Gradient, Perspective, Pen, Hand
}
