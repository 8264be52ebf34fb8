using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RttyStation.Core.Localization;

namespace RttyStation.App
{
    /// <summary>Finestra "Info" con versione, autore, sito e copyright. Lingua multipla.</summary>
    public sealed class AboutWindow : Window
    {
        public static string AppVersion
        {
            get
            {
                Version? version = Assembly.GetEntryAssembly()?.GetName().Version;
                return version is null ? "?" : $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the target with its associated handler,
        /// so a web address opens in the default browser; exceptions from Process.Start reach the
        /// caller.
        /// </summary>
        public static void OpenWithShell(string target)
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }

        public AboutWindow()
        {
            Title = Strings.T("AboutTitle");
            Width = 480;
            // Width is fixed at 480 while the height follows the content, so the wrapped
            // description decides the final height.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            StackPanel panel = new() { Margin = new Thickness(22) };

            DockPanel header = new();
            // LoadIcon may return null, in which case the image stays blank but still reserves its
            // 72-pixel square.
            Image icon = new() { Width = 72, Height = 72, Margin = new Thickness(0, 0, 16, 0),
                                  Source = LoadIcon() };
            // Docking the icon left lets the titles panel, added last, fill the remaining width of
            // the DockPanel.
            DockPanel.SetDock(icon, Dock.Left);
            header.Children.Add(icon);
            StackPanel titles = new() { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock
            {
                Text = "RttyStation", FontSize = 26, FontWeight = FontWeights.Bold
            });
            titles.Children.Add(new TextBlock
            {
                Text = Strings.T("VersionLabel") + " " + AppVersion,
                Foreground = Brushes.DimGray, FontSize = 14
            });
            header.Children.Add(titles);
            panel.Children.Add(header);

            panel.Children.Add(new TextBlock
            {
                Text = Strings.T("AboutDescription"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 16, 0, 12)
            });

            AddRow(panel, Strings.T("AuthorLabel"), new TextBlock
            {
                Text = "BRALAZO", FontWeight = FontWeights.SemiBold
            });
            Hyperlink link = new(new Run("https://www.bralazo.example"))
            {
                NavigateUri = new Uri("https://www.bralazo.example")
            };
            // The event is marked handled after either outcome so it is not processed further;
            // launch errors are shown with the window title as caption.
            link.RequestNavigate += (_, e) =>
            {
                try { OpenWithShell(e.Uri.AbsoluteUri); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, Strings.T("OpenFailed") + ex.Message, Title);
                }
                e.Handled = true;
            };
            AddRow(panel, Strings.T("WebsiteLabel"), new TextBlock(link));

            panel.Children.Add(new TextBlock
            {
                Text = Strings.T("CreditsLabel"),
                Foreground = Brushes.DimGray, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 16, 0, 0)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "© 2026 BRALAZO",
                Foreground = Brushes.DimGray, FontSize = 11
            });

            // Setting both IsDefault and IsCancel makes Enter and Escape trigger this same button.
            Button close = new()
            {
                Content = Strings.T("Close"), Width = 100, IsDefault = true, IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0)
            };
            close.Click += (_, _) => Close();
            panel.Children.Add(close);

            Content = panel;
        }

        /// <summary>
        /// The label gets a colon and a fixed 150-pixel width, so the values of successive rows
        /// line up in one column.
        /// </summary>
        private static void AddRow(Panel panel, string label, UIElement value)
        {
            StackPanel row = new()
            {
                Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3)
            };
            row.Children.Add(new TextBlock
            {
                Text = label + ":", Width = 150, Foreground = Brushes.DimGray
            });
            row.Children.Add(value);
            panel.Children.Add(row);
        }

        /// <summary>
        /// Decodes the embedded icon and returns its widest frame, so the 72-pixel image is scaled
        /// down from the sharpest size; OnLoad caching decodes the frames before the decoder is
        /// released. Any failure, such as a missing resource, yields null instead of an exception.
        /// </summary>
        private static ImageSource? LoadIcon()
        {
            try
            {
                IconBitmapDecoder decoder = new(new Uri("pack://application:,,,/app.ico"),
                                                 BitmapCreateOptions.None,
                                                 BitmapCacheOption.OnLoad);
                return decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
            }
            catch
            {
                return null;
            }
        }
    }
}
