/*
 * Horizontal level bar. A rectangle with a fixed green-yellow-red gradient is partly hidden from
 * the right by a cover rectangle whose width follows the shown level in dB. The shown level jumps
 * up at once to a louder peak and otherwise falls by a fixed step on each Push, and Render also
 * runs on resize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EvvaZa.App;

/// Полоска индикатора уровня сигнала.
public sealed class LevelMeter : Grid
{
    const double MinDb = -60.0;
    const double FallDbPerTick = 1.5; // падение пика за тик

    static readonly Brush Lit;
    static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(74, 77, 87));

    readonly Rectangle _fill, _cover;

    double _shownDb = MinDb;

    static LevelMeter()
    {
        var stops = new GradientStopCollection();
        stops.Add(new GradientStop(Color.FromRgb(0x22, 0xC5, 0x5E), 0.00));
        stops.Add(new GradientStop(Color.FromRgb(0x22, 0xC5, 0x5E), 0.65)); // до -21 дБ зелёный
        stops.Add(new GradientStop(Color.FromRgb(0xF5, 0x9E, 0x0B), 0.82)); // до -11 дБ жёлтый
        stops.Add(new GradientStop(Color.FromRgb(0xEF, 0x44, 0x44), 0.97)); // с -2 дБ красный
        Lit = new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 0));
    }

    public LevelMeter()
    {
        Height = 10;
        Margin = new Thickness(0, 0, 0, 4);
        _fill = new Rectangle { Fill = Lit, RadiusX = 3, RadiusY = 3 };
        _cover = new Rectangle { Fill = (Brush)Application.Current.Resources["Input"], HorizontalAlignment = HorizontalAlignment.Right };
        Children.Add(_fill);
        Children.Add(_cover);
        ClipToBounds = true;
        SizeChanged += (_, _) => Render();
    }

    /// <summary>
    /// Setting this swaps the gradient for a flat grey, while the level display keeps working.
    /// </summary>
    public bool Dimmed { set => _fill.Fill = value ? Dim : Lit; }

    public void Push(float peak)
    {
        var db = peak > 0 ? 20 * Math.Log10(peak) : MinDb;
        // Peak hold with decay. If the shown level is -10 dB and a new peak of 0.1 (-20 dB)
        // arrives, the result is max(-20, -11.5) = -11.5. A peak of zero or below maps to MinDb,
        // and the floor is -60 dB.
        _shownDb = Math.Max(Math.Max(db, _shownDb - FallDbPerTick), MinDb);
        Render();
    }

    void Render()
    {
        // Maps -60..0 dB to 0..1 and clamps values above 0 dB. For example, -15 dB gives 45/60 =
        // 0.75, so the cover hides the right quarter.
        var fraction = Math.Clamp((_shownDb - MinDb) / (0 - MinDb), 0, 1);
        _cover.Width = ActualWidth * (1 - fraction);
    }
}
