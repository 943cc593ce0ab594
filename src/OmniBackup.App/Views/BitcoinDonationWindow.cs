/*
 * Builds a small fixed-width donation window in code: a title, a white card holding a scaled
 * vector glyph, the address in a bordered row, a feedback line and two buttons, all stacked in one
 * panel. The glyph, the address row and the Copy Address button all call the same Copy method.
 * Copy writes the address to the clipboard and reports the outcome in the shared feedback line.
 * ShowModal creates and shows a window on the application's dispatcher thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OmniBackup.App.Views;

/// <summary>
/// Tiny donation pane showing a Bitcoin wallet address and a small
/// QR-style glyph. Click the QR or the address row to copy the
/// address.</summary>
internal sealed class BitcoinDonationWindow : Window
{
    /// <summary>
    /// The click handlers copy this constant, not the displayed TextBlock text.
    /// </summary>
    public const string BitcoinAddress = "bc1qexampleexampleexampleexampleexample00";

    /// <summary>
    /// Vector path markup parsed by Geometry.Parse for each new window; the Viewbox scales it to
    /// 200×200, so its own coordinate size does not matter.
    /// </summary>
    private const string QrPath = "M0 0h9v9H0zM24 0h9v9h-9zM0 24h9v9H0zM12 0h2v1h1v3h-1v2h1v1h-2v1h-1v1h1v1h-1v3h1v1h-1v1h1v1h-1v2h1v1h2v-1h3v1h1v-1h1v-2h-1v-1h1v-1h-1v-2h2v-1h1v1h1v-1h1v-1h1v-1h-1v-1h1v-1h-1v-1h-3v1h-1v-1h-1v-2h-1v-1h1v-2h1v-1h-1v-1h-2v1h-1v-1h-1v2h-1v-1h-1v1h-1v1h-1v2h-1zm1 1h7v7H1zM25 1h7v7h-7zM1 25h7v7H1zM3 3h3v3H3zM27 3h3v3h-3zM3 27h3v3H3zM10 1h1v2h-1zM18 1h1v1h1v1h-2zM21 1h1v2h1v1h-1v1h-1v1h-1v-2h1zm-5 4h1v1h-1zm5 1h1v1h-1zm-1 3h1v2h-1zM15 10h1v1h-1zm5 0h1v2h1v1h-1v1h-1v1h-1v-1h-1v-1h1v-1h1zm5 0h1v1h-1zm5 0h2v1h1v3h-1v2h1v1h-2v1h-1v1h-1v1h-1v1h2v-2h1v2h1v1h-1v1h1v1h1v2h1v1h1v2h-3v-1h-1v1h-2v-1h-3v1h-1v-3h1v-1h1v-2h-1v-1h1v-1h-2v1h-1v-2h1v-1h1v-1h-1zm-15 1h1v2h-1zm5 1h1v1h-1zm2 1h1v1h-1zm1 2h2v1h-2zm-12 1h1v2h-1zm1 0h1v1h-1zm3 0h1v1h1v1h1v1h-1v1h-1v1h-1v1h-2v-1h1v-1h-1v-2h2zm7 0h1v2h-1zm3 0h1v1h-1zm3 0h1v1h-1zm-11 1h1v1h-1zm3 1h1v2h-1zm8 0h1v1h-1zm1 1h1v1h-1zm-15 2h1v1h-1zm1 0h1v1h-1zm5 1h1v1h-1zm2 0h1v1h-1zm5 1h2v2h-2zm4 0h1v1h-1zm-6 2h1v1h-1zm1 1h1v1h-1zm1 1h1v1h-1z";

    /// <summary>
    /// The only per-window state: it starts empty and each Copy call overwrites it, so it shows
    /// only the latest result.
    /// </summary>
    private readonly TextBlock _feedback;

    /// <summary>
    /// Static brushes shared by every window; freezing makes them read-only, which lets WPF use
    /// them across threads without tracking changes.
    /// </summary>
    private static readonly Brush Bg     = Frozen("#1A1B1F");
    private static readonly Brush Card   = Frozen("#2D2F36");
    private static readonly Brush Edge   = Frozen("#3A3C44");
    private static readonly Brush Fg     = Frozen("#ECECEC");
    private static readonly Brush Dim    = Frozen("#9AA0A6");
    private static readonly Brush Accent = Frozen("#4DA6FF");

    public BitcoinDonationWindow()
    {
        Title           = "Bitcoin Donation";
        Width           = 360;
        // Width stays at 360 while height follows the content, so a wrapped address makes the
        // window taller instead of being clipped.
        SizeToContent   = SizeToContent.Height;
        ResizeMode      = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar   = false;
        Background      = Bg;

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

        root.Children.Add(new TextBlock
        {
            Text = "Bitcoin Donation",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = Fg,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        root.Children.Add(new TextBlock
        {
            Text = "Scan, or click to copy the address.",
            Foreground = Dim,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 14),
        });

        // QR + address block (clicking either copies the address).
        var path = new Path
        {
            Data = Geometry.Parse(QrPath),
            Fill = Brushes.Black,
        };
        var qrBorder = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Click to copy",
            Child = new Viewbox { Width = 200, Height = 200, Child = path },
        };
        // MouseLeftButtonUp fires when the button is released over the card; sender and args are
        // ignored because every copy target does the same thing.
        qrBorder.MouseLeftButtonUp += (_, _) => Copy();
        root.Children.Add(qrBorder);

        var addressText = new TextBlock
        {
            Text = BitcoinAddress,
            FontFamily = new FontFamily("Consolas"),
            Foreground = Fg,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var copyChip = new TextBlock
        {
            Text = "📋",
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Children dock in the order they are added, so the chip, added first, takes the right
        // edge and the address, added last, fills the rest and wraps there.
        DockPanel.SetDock(copyChip, Dock.Right);
        var addrStack = new DockPanel { LastChildFill = true };
        addrStack.Children.Add(copyChip);
        addrStack.Children.Add(addressText);

        var addrBorder = new Border
        {
            Background      = Card,
            BorderBrush     = Edge,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(10, 8, 10, 8),
            Margin          = new Thickness(0, 14, 0, 4),
            Cursor          = System.Windows.Input.Cursors.Hand,
            ToolTip         = "Click to copy",
            Child           = addrStack,
        };
        addrBorder.MouseLeftButtonUp += (_, _) => Copy();
        root.Children.Add(addrBorder);

        // The fixed Height of 18 reserves the line while Text is empty, so the first message does
        // not push the buttons down.
        _feedback = new TextBlock
        {
            Text = "",
            Foreground = Accent,
            HorizontalAlignment = HorizontalAlignment.Center,
            Height = 18,
            Margin = new Thickness(0, 2, 0, 8),
        };
        root.Children.Add(_feedback);

        var btnRow = new Grid();
        // Two equal star columns split the row in half; the copy button's right margin of 6 makes
        // the gap between the buttons.
        btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var copyBtn = new Button
        {
            Content = "Copy Address",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 6, 0),
            Background = Accent,
            Foreground = Frozen("#06121F"),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        copyBtn.Click += (_, _) => Copy();
        var closeBtn = new Button
        {
            Content = "Close",
            Padding = new Thickness(14, 6, 14, 6),
            Background = Card,
            Foreground = Fg,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Closes only this window; the copy state is not kept anywhere else.
        closeBtn.Click += (_, _) => Close();

        Grid.SetColumn(copyBtn, 0);
        Grid.SetColumn(closeBtn, 1);
        btnRow.Children.Add(copyBtn);
        btnRow.Children.Add(closeBtn);
        root.Children.Add(btnRow);

        Content = root;
    }

    /// <summary>
    /// The catch takes any exception type, so every failed write shows the same message and nothing
    /// reaches the event handlers.
    /// </summary>
    private void Copy()
    {
        // Clipboard.SetText can throw when another process holds the clipboard open; the
        // confirmation is shown only when the address was copied.
        try
        {
            Clipboard.SetText(BitcoinAddress);
            _feedback.Text = "Bitcoin address copied! 🙏";
        }
        catch { _feedback.Text = "The clipboard is in use by another program; please try again."; }
    }

    /// <summary>
    /// Converts a hex string such as "#1A1B1F" to a Color, wraps it in a brush and freezes it; a
    /// string that does not parse throws, which for the static fields happens during type
    /// initialization.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Does nothing when there is no current Application. Dispatcher.Invoke runs the lambda
    /// synchronously on the UI thread, so callers on other threads can use it; Show returns at once
    /// without blocking, and Activate brings the window to the front.
    /// </summary>
    public static void ShowModal()
    {
        var app = Application.Current;
        if (app is null) return;
        app.Dispatcher.Invoke(() =>
        {
            var w = new BitcoinDonationWindow();
            w.Show();
            w.Activate();
        });
    }
}
