/*
 * Handles the quick-phrase button click by calling OpenPhraseWindow, ignoring sender and event
 * arguments.
 */
using System.Windows;
using MelriVan.Models;
using MelriVan.Services;

namespace MelriVan;

public partial class MainWindow
{
    private void BtnQuickPhrase_Click(object sender, RoutedEventArgs e) => OpenPhraseWindow();
}
