/*
 * Runs the launcher window: once loaded, it shows the server status, updates the game folder on a
 * worker thread, and only then enables the play button. The play button starts the game from the
 * folder's system subfolder and closes the window. The status call and the update share one
 * HttpClient and one cancellation token, and closing the window cancels both and disposes the
 * client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DallaTix.Core;

namespace DallaTix.Launcher;

public partial class MainWindow : Window {
   readonly string gameFolder;
   readonly HttpClient client = Protocol.CreateClient();
   readonly UpdateEngine engine;
   readonly CancellationTokenSource closing = new();

   public MainWindow(string[] args) {
      InitializeComponent();
      // The game folder is the first command-line argument, or the launcher's own base directory
      // when none is given.
      gameFolder = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
      engine = new UpdateEngine(client, Protocol.Updates);
      Loaded += OnLoaded;
      Closed += (_, _) => {
         // On close, the token stops a status call or update still running, and the shared client
         // is released.
         closing.Cancel();
         client.Dispose();
      };
   }

   async void OnLoaded(object sender, RoutedEventArgs e) {
      new SplashWindow { Owner = this }.Show();
      try {
         var status = await Protocol.StatusAsync(client, closing.Token);
         // A null status reads as unknown, and Online is compared with true, so any other value
         // reads as offline.
         StatusText.Text = status is null ? "Status serwera: nieznany"
            : status.Online == true ? $"Serwer online, graczy: {status.Players}" : "Serwer offline";
         // A Progress built on the UI thread posts each report back to it, so Show can set
         // controls while the update runs in Task.Run.
         var progress = new Progress<UpdateProgress>(Show);
         await Task.Run(() => engine.UpdateAsync(gameFolder, progress, closing.Token));
         // Play is enabled only after a finished update; any exception, including cancellation,
         // leaves it disabled and shows its message instead.
         PlayButton.IsEnabled = true;
      } catch (Exception ex) {
         UpdateText.Text = ex.Message;
      }
   }

   void Show(UpdateProgress p) {
      UpdateBar.Value = p.Percent;
      // 1048576 bytes make one MB here, so 5242880 downloaded shows as 5.0; a Total of zero shows
      // the message alone.
      UpdateText.Text = p.Total > 0
         ? $"{p.Message}\n{p.Downloaded / 1048576d:0.0} / {p.Total / 1048576d:0.0} MB, {p.BytesPerSecond / 1048576d:0.0} MB/s"
         : p.Message;
   }

   void Play(object sender, RoutedEventArgs e) {
      var system = Path.Combine(gameFolder, "system");
      // The working directory is the executable's own system folder; Dispose frees the process
      // handle without waiting for the game.
      Process.Start(new ProcessStartInfo(Path.Combine(system, "L2.exe")) { WorkingDirectory = system })?.Dispose();
      Close();
   }
}
