/*
 * Handles the donation page's buttons: two open web pages through explorer.exe, one shows a
 * Bitcoin modal, and one records a donor token. The token path trims the input and rejects a blank
 * one with a translated message. Otherwise it stores the HashPassword result rather than the raw
 * text, sets the ad-free flag and persists the host settings.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using OmniBackup.App.Localization;
using OmniBackup.Core.Encryption;

namespace OmniBackup.App.Views;

public partial class DonationView : UserControl
{
    public DonationView()
    {
        InitializeComponent();
    }

    private void OnOpenDonateClicked(object sender, RoutedEventArgs e)
    {
        TryOpen("https://github.com/sponsors");
    }

    private void OnOpenGithubClicked(object sender, RoutedEventArgs e)
    {
        TryOpen("https://github.com");
    }

    private void OnApplyTokenClicked(object sender, RoutedEventArgs e)
    {
        var token = DonorToken.Text.Trim();
        if (string.IsNullOrEmpty(token))
        {
            TokenStatus.Text = Localizer.Translate("Enter a token.");
            return;
        }
        App.Host.Settings.DonorTokenHash = AesEncryptor.HashPassword(token);
        App.Host.Settings.DonorAdFree = true;
        App.Host.PersistSettings();
        // The status text says the change takes effect after a restart.
        TokenStatus.Text = Localizer.Translate("✅ Applied. Ad slots will be hidden after you restart the app.");
    }

    private void OnBitcoinClicked(object sender, RoutedEventArgs e)
    {
        BitcoinDonationWindow.ShowModal();
    }

    private static void TryOpen(string url)
    {
        // Any failure to launch is swallowed, so the click simply does nothing.
        try { Process.Start(new ProcessStartInfo("explorer.exe", url)); }
        catch { /* ignore */ }
    }
}
