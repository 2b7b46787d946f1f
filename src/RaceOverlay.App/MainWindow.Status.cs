/*
 * Declares the three connection states the main window can show.
 */
using System.Windows;

namespace RaceOverlay.App;

public partial class MainWindow : Window
{
    internal enum Status { Waiting, Connected, Demo }
}
