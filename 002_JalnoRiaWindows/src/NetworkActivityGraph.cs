/*
 * Draws a custom control that plots upload and download rates as two line series over a time
 * window ending at the current moment. Callers replace the whole sample list through SetSamples,
 * which schedules a redraw. Render fills the background and draws the grid, then either a centred
 * empty-state message or both series scaled to one shared maximum.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalnoRia.Windows;

public sealed class NetworkActivityGraph : Control
{
    private static readonly IBrush BackgroundBrush = new SolidColorBrush(Color.Parse("#F3F4F6"));
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.Parse("#E2E8F0")), 1);
    private static readonly IPen UploadPen = new Pen(new SolidColorBrush(Color.Parse("#10B981")), 2);
    private static readonly IPen DownloadPen = new Pen(new SolidColorBrush(Color.Parse("#3B82F6")), 2);

    /// <summary>
    /// Replaced wholesale on every SetSamples; points are joined in list order, not sorted by
    /// timestamp.
    /// </summary>
    private readonly List<NetworkActivitySample> _samples = new();
    private TimeSpan _visibleWindow = TimeSpan.FromMinutes(1);

    public string EmptyStateText { get; set; } = "Waiting for network activity";

    public void SetSamples(IEnumerable<NetworkActivitySample> samples, TimeSpan visibleWindow)
    {
        _samples.Clear();
        _samples.AddRange(samples);
        // A zero or negative window falls back to one minute, which also keeps the division in
        // SamplesForDrawing nonzero.
        _visibleWindow = visibleWindow <= TimeSpan.Zero ? TimeSpan.FromMinutes(1) : visibleWindow;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var size = Bounds.Size;
        var bounds = new Rect(0, 0, size.Width, size.Height);
        context.FillRectangle(BackgroundBrush, bounds);
        // The background is filled before this check, so even a zero-sized control gets a fill
        // call.
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        DrawGrid(context, bounds);
        // At least two points are needed to draw a segment.
        if (_samples.Count < 2)
        {
            DrawEmptyState(context, bounds);
            return;
        }

        // Both series share one scale so they are comparable; when every rate is zero or negative,
        // the empty state is shown, which also avoids dividing by zero.
        var max = Math.Max(_samples.Max(sample => sample.UploadBytesPerSecond), _samples.Max(sample => sample.DownloadBytesPerSecond));
        if (max <= 0)
        {
            DrawEmptyState(context, bounds);
            return;
        }

        DrawSeries(context, bounds, _samples, _visibleWindow, max, sample => sample.UploadBytesPerSecond, UploadPen);
        DrawSeries(context, bounds, _samples, _visibleWindow, max, sample => sample.DownloadBytesPerSecond, DownloadPen);
    }

    private static void DrawGrid(DrawingContext context, Rect rect)
    {
        // Three horizontal lines at 25%, 50% and 75% of the height.
        for (var index = 1; index < 4; index++)
        {
            var y = rect.Height * index / 4;
            context.DrawLine(GridPen, new Point(0, y), new Point(rect.Width, y));
        }
    }

    private void DrawEmptyState(DrawingContext context, Rect rect)
    {
        var text = new FormattedText(
            EmptyStateText,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            12,
            new SolidColorBrush(Color.Parse("#64748B")));
        // Centred in the control; the offsets are clamped at 0 so text wider or taller than the
        // control starts at the top-left.
        context.DrawText(text, new Point(Math.Max((rect.Width - text.Width) / 2, 0), Math.Max((rect.Height - text.Height) / 2, 0)));
    }

    private static void DrawSeries(
        DrawingContext context,
        Rect rect,
        IReadOnlyList<NetworkActivitySample> samples,
        TimeSpan visibleWindow,
        double maxBytesPerSecond,
        Func<NetworkActivitySample, double> selector,
        IPen pen)
    {
        // The first point only sets the start; each later point is joined to the one before it.
        Point? previous = null;
        foreach (var point in SamplesForDrawing(rect, samples, visibleWindow, maxBytesPerSecond, selector))
        {
            if (previous is not null)
            {
                context.DrawLine(pen, previous.Value, point);
            }

            previous = point;
        }
    }

    private static IEnumerable<Point> SamplesForDrawing(
        Rect rect,
        IReadOnlyList<NetworkActivitySample> samples,
        TimeSpan visibleWindow,
        double maxBytesPerSecond,
        Func<NetworkActivitySample, double> selector)
    {
        // The current time is read again on every enumeration, so the two series use slightly
        // different "now" values. With a 60 s window, a sample 30 s old maps to x = 0.5; older
        // samples pin to the left edge and future ones to the right. The Y value is inverted
        // because the origin is the top, so half of max lands at mid-height.
        var now = DateTimeOffset.Now;
        var start = now - visibleWindow;
        foreach (var sample in samples)
        {
            var x = Math.Clamp((sample.Timestamp - start).TotalSeconds / visibleWindow.TotalSeconds, 0, 1);
            var normalized = Math.Clamp(selector(sample) / maxBytesPerSecond, 0, 1);
            yield return new Point(rect.Width * x, rect.Height - (rect.Height * normalized));
        }
    }
}

public sealed record NetworkActivitySample(
    DateTimeOffset Timestamp,
    double UploadBytesPerSecond,
    double DownloadBytesPerSecond);
