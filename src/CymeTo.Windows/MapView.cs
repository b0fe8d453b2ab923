/*
 * Draws a world map as a WPF control, with country outlines, clickable profile markers and a badge
 * that gathers the European markers into one count. Countries and marker positions are kept in map
 * units (longitude, negated latitude). The Camera rectangle picks the visible part of the map.
 * OnRender turns the Camera into the transform matrix. The mouse handlers then use the matrix from
 * the last render for hit testing, so hovering and clicking follow what was last drawn. SetScope
 * animates the Camera between a global frame and a European frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CymeTo.Core;

namespace CymeTo.Windows;

/// <summary>Fits across practical split views; animates continuously between global and European camera frames.</summary>
public sealed class MapView : Control
{
    /// <summary>
    /// Pairs a country with its outline, already frozen and built in map units.
    /// </summary>
    private readonly record struct Entry(Country Country, StreamGeometry Path);
    /// <summary>
    /// Map units are longitude by negated latitude, so the default frame spans every longitude and
    /// latitudes 80 north to 80 south. AffectsRender makes each animated Camera value trigger a
    /// redraw.
    /// </summary>
    public static readonly DependencyProperty CameraProperty = DependencyProperty.Register(nameof(Camera), typeof(Rect), typeof(MapView),
        new FrameworkPropertyMetadata(new Rect(-180, -80, 360, 160), FrameworkPropertyMetadataOptions.AffectsRender));
    private readonly Geography geography;
    private readonly IReadOnlyList<Profile> profiles;
    private readonly string language;
    private readonly List<Entry> paths = [];
    private readonly ToolTip hoverTip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative, StaysOpen = true };
    private readonly Dictionary<string, Place> places;
    private Profile? hovered;
    private Country? hoveredCountry;
    private bool clusterHovered;
    private readonly HashSet<string> europeanCountries;
    private readonly int europeanCount;
    /// <summary>
    /// The badge fades in as the camera widens: a width of 360 gives (360-95)/85 ≈ 3.1, clamped to
    /// 1; a width of 65 clamps to 0; a width of 137.5 gives 0.5. It stays hidden when there is at
    /// most one European profile.
    /// </summary>
    private double ClusterOpacity => europeanCount <= 1 ? 0 : Math.Clamp((Camera.Width - 95) / 85, 0, 1);
    /// <summary>
    /// Screen position of the badge, at longitude 15, latitude 52, under the last rendered
    /// transform.
    /// </summary>
    private Point ClusterPoint => transform.Transform(new Point(15, -52));
    /// <summary>
    /// Reset by every OnRender. Until the first render it is the identity, so map units are read as
    /// pixels.
    /// </summary>
    private Matrix transform = Matrix.Identity;

    public Profile? Selected { get; set; }
    public event Action<Profile>? ProfileSelected;
    public event Action<bool>? ScopeChanged;
    public Rect Camera { get => (Rect)GetValue(CameraProperty); set => SetValue(CameraProperty, value); }

    public MapView(Geography geography, IReadOnlyList<Profile> profiles, string language)
    {
        this.geography = geography;
        this.profiles = profiles;
        this.language = language;
        // Automatic profiles are left out of the badge count and the set of clustered countries.
        var europe = profiles.Where(p => !p.Automatic && geography.IsEuropean(p)).ToArray();
        europeanCountries = europe.Select(p => p.Country).ToHashSet();
        europeanCount = europe.Length;
        ClipToBounds = true;
        Focusable = false;
        hoverTip.PlacementTarget = this;
        Unloaded += (_, _) => hoverTip.IsOpen = false;
        // Grouping by Id lets duplicate ids through without ToDictionary throwing; the first
        // profile of each id decides the place.
        places = profiles.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => geography.Advertised(g.First()));

        foreach (var country in geography.Countries)
        {
            // With EvenOdd, inner rings cut holes out of the country fill.
            var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var ctx = geometry.Open())
                foreach (var polygon in country.Polygons)
                    foreach (var ring in polygon.Where(r => r.Length > 2))
                    {
                        // Latitude is negated because screen y grows downward, which keeps north
                        // at the top. Rings with fewer than three points were skipped above.
                        ctx.BeginFigure(new(ring[0].Longitude, -ring[0].Latitude), isFilled: true, isClosed: true);
                        ctx.PolyLineTo(ring.Skip(1).Select(p => new Point(p.Longitude, -p.Latitude)).ToArray(), isStroked: true, isSmoothJoin: false);
                    }
            geometry.Freeze();
            paths.Add(new(country, geometry));
        }

        MouseMove += (_, e) =>
        {
            var point = e.GetPosition(this);
            var hit = Hit(point);
            var country = CountryAt(point);
            // The cluster counts as hovered only while the badge is more than half visible and the
            // pointer is within 19 px of its centre (radius 18) or over a European profile.
            var cluster = ClusterOpacity > .5 && ((ClusterPoint - point).Length <= 19 || hit is not null && europeanCountries.Contains(hit.Country));
            // The offsets are updated before the early return so the tooltip keeps following the
            // pointer even when nothing else changes.
            hoverTip.HorizontalOffset = point.X + 12;
            hoverTip.VerticalOffset = point.Y + 18;
            // Redrawing is skipped unless the hovered profile, country or cluster state has
            // changed.
            if (hit == hovered && country == hoveredCountry && cluster == clusterHovered) return;
            hovered = hit;
            hoveredCountry = country;
            clusterHovered = cluster;
            Cursor = hit is null && !cluster ? Cursors.Arrow : Cursors.Hand;
            var countryName = country is null ? "" : language == "en" ? country.English : country.Russian;
            hoverTip.Content = cluster
                ? (countryName.Length > 0 ? countryName + "\n" : "") + (language == "en" ? $"Show Europe · {europeanCount} locations" : $"Показать Европу · {europeanCount} локаций")
                : hit is null ? countryName.Length > 0 ? countryName : null
                : geography.Name(hit, language) + " · " + geography.Description(hit, language) + (places.GetValueOrDefault(hit.Id)?.Kind == "region" ? (language == "en" ? " · approximate region" : " · примерно: регион") : places.GetValueOrDefault(hit.Id)?.Kind == "country" ? (language == "en" ? " · approximate country" : " · примерно: страна") : "");
            // A null content means there is nothing to show, so the tooltip closes.
            hoverTip.IsOpen = hoverTip.Content is not null;
            InvalidateVisual();
        };
        MouseLeave += (_, _) => { hovered = null; hoveredCountry = null; clusterHovered = false; Cursor = Cursors.Arrow; hoverTip.IsOpen = false; InvalidateVisual(); };
        MouseLeftButtonUp += (_, e) =>
        {
            var point = e.GetPosition(this);
            var hit = Hit(point);
            // This uses the same test as MouseMove. A click on the visible cluster zooms to Europe
            // instead of selecting the European profile under it.
            if (ClusterOpacity > .5 && ((ClusterPoint - point).Length <= 19 || hit is not null && europeanCountries.Contains(hit.Country)))
            {
                SetScope(true);
                e.Handled = true;
            }
            else if (hit is not null)
            {
                ProfileSelected?.Invoke(hit);
                e.Handled = true;
            }
        };
    }

    public void SetScope(bool europe, bool animate = true)
    {
        // The event is raised even when the scope is already the requested one.
        ScopeChanged?.Invoke(europe);
        hovered = null;
        hoveredCountry = null;
        clusterHovered = false;
        hoverTip.IsOpen = false;
        Cursor = Cursors.Arrow;
        // The European frame covers longitudes -17 to 48 and latitudes 73 down to 33.
        var target = europe ? new Rect(-17, -73, 65, 40) : new Rect(-180, -80, 360, 160);
        var source = Camera;
        // Removing the running animation first lets the new base value take effect. Because the
        // animation uses FillBehavior.Stop, Camera settles on the target once the 500 ms have
        // passed.
        BeginAnimation(CameraProperty, null);
        Camera = target;
        // The jump is immediate when the system turns off client-area animation or the camera is
        // already at the target.
        if (animate && SystemParameters.ClientAreaAnimation && source != target)
            BeginAnimation(CameraProperty, new RectAnimation(source, target, TimeSpan.FromMilliseconds(500))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            });
    }

    private Profile? Hit(Point point)
    {
        // Markers are tested in profile order within 11 px. Otherwise the country under the
        // pointer chooses the selected profile if it is there, then its first profile.
        foreach (var p in profiles)
            if (places.GetValueOrDefault(p.Id) is { } place && (transform.Transform(new Point(place.Longitude, -place.Latitude)) - point).Length <= 11) return p;
        var country = CountryAt(point);
        return country is null ? null : profiles.FirstOrDefault(p => p.Country == country.Code && p.Id == Selected?.Id) ?? profiles.FirstOrDefault(p => p.Country == country.Code);
    }

    private Country? CountryAt(Point point)
    {
        if (!transform.HasInverse) return null;
        var inverted = transform; inverted.Invert();
        var geo = inverted.Transform(point);
        // Only countries with a non-automatic profile are hit. When none contains the point,
        // FirstOrDefault returns a default Entry, whose Country is null.
        return paths.FirstOrDefault(entry => profiles.Any(p => !p.Automatic && p.Country == entry.Country.Code) && entry.Path.FillContains(geo)).Country;
    }

    private static Brush Dim(Brush source, double opacity)
    {
        // The brush is cloned so that a shared or frozen source is never changed. Freezing the
        // clone makes it cheap to draw.
        var brush = source.Clone();
        brush.Opacity = opacity;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Picks black or white ink by the colour of a solid brush. Any other brush falls back to the
    /// highlight text colour.
    /// </summary>
    private static Brush ReadableInk(Brush background) =>
        background is not SolidColorBrush solid ? SystemColors.HighlightTextBrush
        : MapContrast.DarkInk(solid.Color.R, solid.Color.G, solid.Color.B) ? Brushes.Black : Brushes.White;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        // Guards the scale division and skips drawing while the control has no size.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        var source = Camera;
        // For example, a 720×400 control showing the global 360×160 frame gives scale min(2, 2.5)
        // = 2. The x offset is 0 + 360 and the y offset is 40 + 160, so longitude 0, latitude 0
        // lands at (360, 200).
        var scale = Math.Min(ActualWidth / source.Width, ActualHeight / source.Height);
        transform = new(scale, 0, 0, scale, (ActualWidth - source.Width * scale) / 2 - source.X * scale, (ActualHeight - source.Height * scale) / 2 - source.Y * scale);
        var foreground = Foreground ?? SystemColors.WindowTextBrush;
        var land = Dim(foreground, SystemParameters.HighContrast ? .12 : .08);
        var supportedLand = Dim(foreground, SystemParameters.HighContrast ? .3 : .22);
        var stroke = Dim(foreground, SystemParameters.HighContrast ? 1 : .55);
        var accent = TryFindResource("AccentFillColorDefaultBrush") as Brush ?? SystemColors.HighlightBrush;
        // A light foreground, on which black ink is readable, gets a dark grey backing for the
        // markers; otherwise the backing is WhiteSmoke.
        var backing = SystemParameters.HighContrast ? SystemColors.WindowBrush :
            ReadableInk(foreground) == Brushes.Black ? new SolidColorBrush(Color.FromRgb(0x30, 0x32, 0x35)) : Brushes.WhiteSmoke;
        var glyph = SystemParameters.HighContrast ? SystemColors.WindowTextBrush : ReadableInk(backing);
        var selectedInk = SystemParameters.HighContrast ? SystemColors.HighlightTextBrush : ReadableInk(accent);

        dc.PushTransform(new MatrixTransform(transform));
        foreach (var entry in paths)
        {
            bool supported = profiles.Any(p => p.Country == entry.Country.Code);
            // Pen widths are divided by scale because the map transform is pushed, which keeps
            // outlines a fixed number of pixels wide.
            dc.DrawGeometry(supported && entry.Country == hoveredCountry && !clusterHovered ? Dim(foreground, .32) : supported ? supportedLand : land, new(Dim(foreground, .18), .7 / scale), entry.Path);
        }
        // A second pass draws the outlines of countries with profiles above all the fills. The
        // selected or hovered country is drawn thicker and in the accent colour.
        foreach (var entry in paths.Where(e => profiles.Any(p => p.Country == e.Country.Code)))
        {
            bool current = entry.Country.Code == Selected?.Country || entry.Country.Code == hovered?.Country;
            dc.DrawGeometry(entry.Country.Code == hovered?.Country && !clusterHovered ? Dim(foreground, .1) : null, new(current ? accent : stroke, (current ? 1.6 : 1) / scale), entry.Path);
        }
        dc.Pop();
        // Markers are drawn after the Pop, so their radii are in pixels and do not grow when
        // zooming.
        foreach (var p in profiles)
            if (places.GetValueOrDefault(p.Id) is { } place)
            {
                var point = transform.Transform(new Point(place.Longitude, -place.Latitude));
                var current = p.Id == Selected?.Id || p == hovered;
                // European markers fade out by the same amount that the badge fades in.
                dc.PushOpacity(europeanCountries.Contains(p.Country) ? 1 - ClusterOpacity : 1);
                dc.DrawEllipse(current ? accent : backing, new(current ? accent : stroke, 1.2), point, current ? 7 : 5, current ? 7 : 5);
                dc.DrawEllipse(current ? selectedInk : glyph, null, point, 2, 2);
                dc.Pop();
            }
        if (ClusterOpacity > 0)
        {
            dc.PushOpacity(ClusterOpacity);
            dc.DrawEllipse(clusterHovered ? accent : backing, new(accent, 1.5), ClusterPoint, 18, 18);
            // The badge shows the number of European profiles, centred on its circle.
            var label = new FormattedText(europeanCount.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new("Segoe UI"), 14, clusterHovered ? selectedInk : glyph, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(label, new(ClusterPoint.X - label.Width / 2, ClusterPoint.Y - label.Height / 2));
            dc.Pop();
        }
    }
}
