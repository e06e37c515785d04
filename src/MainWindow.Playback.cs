/*
 * Drives the player side of the main window: stopping, pausing, volume, seeking, loading feedback,
 * live channel stepping, audio and subtitle tracks, next-episode autoplay and the in-app update
 * flow. Player commands go to the engine tagged with the current playbackRequest number, and their
 * tasks are handed to ObservePlayerTask, which turns the player failures it catches into a status
 * message. StopPlaybackAsync raises that number, clears every piece of playback state and resets
 * the UI before it asks the engine to stop. The syncingChannel and syncingTracks flags are raised
 * while code fills the selectors, so the selection handlers here react only to user changes.
 * Updates move from check, to the update panel (which stops playback first), to download and
 * verification, and then to launching the prepared file and closing this window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrineNor.Windows.Services;
using LibVLCSharp.Shared;

namespace BrineNor.Windows
{
    public partial class MainWindow
    {
        private async Task StopPlaybackAsync()
        {
            // Read before playing is cleared below, because the library view has to be restored
            // afterwards only when a movie or episode was playing.
            var wasLibrary = playing?.Kind is ContentKind.Movie or ContentKind.Episode;
            // Progress is saved while playing still points at the item.
            SaveProgress();
            // Taking a new request number here means commands sent later with playbackRequest
            // carry a different number than those sent for the content being stopped; the stop
            // itself is sent with this number.
            var request = ++playbackRequest;
            playing = null;
            snapshot = null;
            recoveryPlan = null;
            vodRecoveryPlan = null;
            retryPlayback = null;
            queuedEpisode = null;
            nextEpisodeTimer.Stop();
            NextEpisodePanel.Visibility = Visibility.Collapsed;
            ResetPlayerTracks();
            // The flag is raised while the quality list is emptied, so a handler that checks it
            // can tell the change came from code.
            syncingQuality = true;
            VideoQualityBox.ItemsSource = null;
            VideoQualityBox.Visibility = Visibility.Collapsed;
            syncingQuality = false;
            RetryPlaybackButton.Visibility = Visibility.Collapsed;
            SetPlaybackLoading(false);
            UpdateChannelControls();
            playerTimer.Stop();
            Video.Visibility = Visibility.Collapsed;
            PlayerPlaceholder.Visibility = Visibility.Visible;
            PlayingLabel.Text = "Nenhum conteúdo em reprodução";
            SeekSlider.IsEnabled = false;
            PauseButton.IsEnabled = StopButton.IsEnabled = false;
            SeekSlider.Value = 0;
            TimeLabel.Text = "00:00 / 00:00";
            if (wasLibrary)
            {
                // Library playback can be fullscreen, so it leaves fullscreen before the details
                // view is rendered again.
                if (fullscreen)
                {
                    ToggleFullscreen();
                }
                showingLibraryPlayer = false;
                RenderLibraryDetails();
                UpdateContentView();
            }
            PlacePlayerControls();
            ShowPlayerControls();
            // The UI is already reset, so the wait is capped at 1.5 s; if the engine is slower,
            // ObservePlayerTask still observes the task and reports a failure when it ends.
            var stop = engine.StopAsync(request);
            await Task.WhenAny(stop, Task.Delay(1500));
            ObservePlayerTask(stop);
        }

        /// <summary>
        /// Awaits a player task without blocking the caller; VLC, disposed-object and
        /// invalid-operation failures become a status message, and nothing is shown while the
        /// window is closing. Any other exception type is not caught here.
        /// </summary>
        private async void ObservePlayerTask(Task task)
        {
            try
            {
                await task;
            }
            catch (Exception ex) when (ex is VLCException or ObjectDisposedException or InvalidOperationException)
            {
                if (!closing)
                {
                    StatusLabel.Text = "O player não respondeu ao comando. Tente outro conteúdo.";
                }
            }
        }

        private void PauseClick(object sender, RoutedEventArgs e)
        {
            ObservePlayerTask(engine.PauseAsync(playbackRequest));
        }

        private async void StopClick(object sender, RoutedEventArgs e)
        {
            // Persist runs only after the stop has finished, so it sees the saved progress and
            // cleared state.
            await StopPlaybackAsync();
            Persist();
        }

        private void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // MuteButton can still be null if the slider raises this event before the button field
            // is assigned.
            if (MuteButton != null)
            {
                MuteButton.Content = e.NewValue == 0 ? "Sem som" : "Som";
            }
            if (playing != null)
            {
                // The engine gets the raw slider value, while the session value is clamped to
                // 0–100.
                ObservePlayerTask(engine.VolumeAsync(playbackRequest, (int)e.NewValue));
            }
            // Changes made before preferencesReady is set do not reach the session.
            if (preferencesReady)
            {
                session.Volume = Math.Clamp((int)e.NewValue, 0, 100);
            }
        }

        private void MuteClick(object sender, RoutedEventArgs e)
        {
            // Muting stores the current level; unmuting restores it but never below 1, so a stored
            // 0 comes back as 1 instead of staying silent.
            if (VolumeSlider.Value > 0)
            {
                lastVolume = (int)VolumeSlider.Value;
                VolumeSlider.Value = 0;
                return;
            }
            VolumeSlider.Value = Math.Max(1, lastVolume);
        }

        private void SeekReleased(object sender, MouseButtonEventArgs e)
        {
            Seek();
        }

        /// <summary>
        /// Only keys that move a slider trigger a seek, so focus keys such as Tab do not send one.
        /// </summary>
        private void SeekKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Right)
            {
                Seek();
            }
        }

        private void Seek()
        {
            // Live content and streams the snapshot reports as not seekable ignore the slider. The
            // slider value is read as thousandths of the length: 250 becomes position 0.25.
            if (snapshot is { Seekable: true } && playing?.Kind != ContentKind.Live)
            {
                ObservePlayerTask(engine.SeekAsync(playbackRequest, (float)(SeekSlider.Value / 1000d)));
            }
        }

        /// <summary>
        /// Remembers the failed item for both retry buttons. Movies and episodes show the retry
        /// inside the library details panel, and live channels show it on the player.
        /// </summary>
        private void OfferPlaybackRetry(CatalogItem item)
        {
            retryPlayback = item;
            if (item.Kind is ContentKind.Movie or ContentKind.Episode)
            {
                DetailsLoadingLabel.Text = "Não foi possível iniciar a reprodução. Você pode tentar novamente ou escolher outro título.";
                DetailsLoadingBar.Visibility = Visibility.Collapsed;
                LibraryPlaybackRetryButton.Visibility = Visibility.Visible;
            }
            else
            {
                RetryPlaybackButton.Visibility = Visibility.Visible;
            }
            PlayingLabel.Text = item.Title;
            ShowPlayerControls();
        }

        private async void RetryPlaybackClick(object sender, RoutedEventArgs e)
        {
            if (retryPlayback is { } item)
            {
                // The player retry restarts the item directly, while the library retry below goes
                // through WatchLibraryItemAsync.
                await StartPlaybackAsync(item, false);
            }
        }

        private async void LibraryPlaybackRetryClick(object sender, RoutedEventArgs e)
        {
            if (retryPlayback is { } item)
            {
                await WatchLibraryItemAsync(item);
            }
        }

        private async void CancelLoadingClick(object sender, RoutedEventArgs e)
        {
            await StopPlaybackAsync();
        }

        private string RecoveryStage()
        {
            if (recoveryPlan != null)
            {
                // The attempt is capped at the total, so attempt 5 of a 3-try plan is shown as "3
                // de 3".
                return $"Reconectando o sinal · tentativa {Math.Min(playbackAttempt, recoveryPlan.TotalTries)} de {recoveryPlan.TotalTries}";
            }
            return "Reconectando ao conteúdo…";
        }

        /// <summary>
        /// Shows the loading overlay for the current item; with nothing playing it does nothing. A
        /// null percent makes both progress bars indeterminate, and a value fills them.
        /// </summary>
        private void ShowPlaybackLoading(string stage, float? percent = null)
        {
            if (playing == null)
            {
                return;
            }
            // The start time is set only when loading begins, so later stage or percent updates
            // keep counting from the first call.
            if (!playbackLoading)
            {
                loadingStarted = DateTime.UtcNow;
            }
            playbackLoading = true;
            playbackBufferPercent = percent;
            playbackLoadingStage = stage;
            var kind = playing.Kind == ContentKind.Live ? "canal" : playing.Kind == ContentKind.Movie ? "filme" : "episódio";
            var title = "Carregando " + kind + " · " + playing.Title;
            PlayerLoadingTitle.Text = NativeLoadingTitle.Text = title;
            foreach (var progress in new[] { PlayerBufferProgress, NativeBufferProgress })
            {
                progress.IsIndeterminate = !percent.HasValue;
                progress.Value = percent.GetValueOrDefault();
            }
            UpdatePlaybackLoadingTime();
            UpdateLoadingSurface();
            ShowPlayerControls();
        }

        /// <summary>
        /// Refreshes the waited-seconds text and the guidance message built from kind, elapsed
        /// time, buffer percent and stage; it does nothing while loading is off.
        /// </summary>
        private void UpdatePlaybackLoadingTime()
        {
            if (!playbackLoading)
            {
                return;
            }
            var elapsed = DateTime.UtcNow - loadingStarted;
            // Seconds are truncated, and Max(0, …) keeps a negative elapsed time, such as after
            // the system clock moves back, from showing a negative count.
            var seconds = Math.Max(0, (int)elapsed.TotalSeconds);
            var time = $"Aguardando há {seconds} s";
            PlayerLoadingTime.Text = NativeLoadingTime.Text = time;
            if (playing is { } item)
            {
                var guidance = PlaybackLoadingGuidance.Message(item.Kind, elapsed, playbackBufferPercent, playbackLoadingStage);
                PlayerLoadingStage.Text = NativeLoadingStage.Text = guidance;
            }
        }

        /// <summary>
        /// While loading, exactly one overlay is visible: the player panel when the video surface
        /// is hidden, or the native panel on top of the visible video surface.
        /// </summary>
        private void UpdateLoadingSurface()
        {
            PlayerLoadingPanel.Visibility = playbackLoading && Video.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            NativeLoadingPanel.Visibility = playbackLoading && Video.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetPlaybackLoading(bool value)
        {
            playbackLoading = value;
            if (!value)
            {
                // The stale percent is dropped so the next loading phase starts without one.
                playbackBufferPercent = null;
            }
            UpdateLoadingSurface();
        }

        /// <summary>
        /// Syncs the channel selector and the choice between channel and seek controls with what is
        /// playing; with nothing playing, seek controls are shown and no channel is selected.
        /// </summary>
        private void UpdateChannelControls()
        {
            if (ChannelControls == null)
            {
                return;
            }
            // syncingChannel stops PlaybackChannelChanged from restarting playback while
            // ItemsSource and SelectedItem are set here.
            syncingChannel = true;
            ChannelControls.Visibility = playing?.Kind == ContentKind.Live ? Visibility.Visible : Visibility.Collapsed;
            SeekControls.Visibility = playing?.Kind == ContentKind.Live ? Visibility.Collapsed : Visibility.Visible;
            PlaybackChannelBox.ItemsSource = channelQueue;
            PlaybackChannelBox.SelectedItem = channelQueue.FirstOrDefault(i => i.Key == playing?.Key);
            // Previous and next are enabled only with at least two channels, matching the early
            // return in StepChannelAsync.
            PreviousChannelButton.IsEnabled = NextChannelButton.IsEnabled = channelQueue.Length > 1;
            syncingChannel = false;
        }

        private async void PlaybackChannelChanged(object sender, SelectionChangedEventArgs e)
        {
            if (syncingChannel)
            {
                return;
            }
            // Choosing the channel already playing does nothing.
            if (PlaybackChannelBox.SelectedItem is CatalogItem item && item.Key != playing?.Key)
            {
                await StartPlaybackAsync(item, false);
            }
        }

        private async void PreviousChannelClick(object sender, RoutedEventArgs e)
        {
            await StepChannelAsync(-1);
        }

        private async void NextChannelClick(object sender, RoutedEventArgs e)
        {
            await StepChannelAsync(1);
        }

        private async Task StepChannelAsync(int delta)
        {
            // Stepping is relative to the live channel playing; with one channel or none in the
            // queue there is nowhere to go.
            if (channelQueue.Length < 2 || playing is not { Kind: ContentKind.Live } current)
            {
                return;
            }
            var index = Array.FindIndex(channelQueue, i => i.Key == current.Key);
            // Both ends wrap around. A channel the filter has dropped from the queue steps to the
            // first channel forwards and to the last backwards.
            var next = index < 0
                ? (delta > 0 ? 0 : channelQueue.Length - 1)
                : ((index + delta) % channelQueue.Length + channelQueue.Length) % channelQueue.Length;
            // For example, with five channels and the current one at index 0, stepping back gives
            // ((0 − 1) % 5 + 5) % 5 = 4, the last channel; the extra + Length keeps C#'s negative
            // remainder in range.
            await StartPlaybackAsync(channelQueue[next], false);
        }

        public void PreparePlaybackPreview()
        {
            // The controls play over the live list, so Início gives way to the live section; the
            // demo's small catalogue loads synchronously.
            if (homeVisible) LoadSectionAsync(ContentKind.Live);
            // The queue is built from the live items now in ItemsList, and the first one becomes
            // the previewed channel without the engine being asked to play it; with no live items,
            // playing stays null and the label shows only the prefix.
            channelQueue = ItemsList.Items.OfType<CatalogItem>().Where(i => i.Kind == ContentKind.Live).ToArray();
            playing = channelQueue.FirstOrDefault();
            if (playing != null)
            {
                RefreshQualityOptions(playing);
            }
            UpdateChannelControls();
            PlayingLabel.Text = "Prévia dos controles · " + playing?.Title;
            PauseButton.IsEnabled = StopButton.IsEnabled = true;
        }

        /// <summary>
        /// Starts the engine early so the first playback does not pay the start-up cost; the
        /// failures listed, including a missing or mismatched native library, are ignored, so the
        /// window keeps working without a warmed player.
        /// </summary>
        private async Task WarmPlayerAsync()
        {
            try
            {
                await engine.InitializeAsync(lifetime.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or VLCException or DllNotFoundException or BadImageFormatException or ArgumentException or InvalidOperationException)
            {
            }
        }

        private async Task RefreshPlayerTracksAsync()
        {
            try
            {
                var tracks = await engine.ReadTracksAsync();
                // Playback may have stopped or the window may be closing while the tracks were
                // read, so stale results are dropped.
                if (playing == null || closing)
                {
                    return;
                }
                // Setting ItemsSource and SelectedValue raises the selection handlers; the flag
                // keeps them from sending those values back to the engine.
                syncingTracks = true;
                AudioTrackBox.ItemsSource = tracks.Audio;
                AudioTrackBox.SelectedValue = tracks.AudioId;
                SubtitleTrackBox.ItemsSource = tracks.Subtitles;
                SubtitleTrackBox.SelectedValue = tracks.SubtitleId;
                subtitleDelayMicroseconds = tracks.SubtitleDelayMicroseconds;
                // The audio selector appears only when there is a choice, meaning two or more
                // tracks.
                AudioTrackBox.Visibility = tracks.Audio.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                // Only entries with an Id of zero or more count as subtitles, so a list holding
                // only negative-Id entries hides the subtitle controls.
                var hasSubtitles = tracks.Subtitles.Any(track => track.Id >= 0);
                SubtitleTrackBox.Visibility = hasSubtitles ? Visibility.Visible : Visibility.Collapsed;
                SubtitleEarlierButton.Visibility = SubtitleLaterButton.Visibility = hasSubtitles ? Visibility.Visible : Visibility.Collapsed;
                syncingTracks = false;
            }
            catch (Exception ex) when (ex is VLCException or ObjectDisposedException)
            {
                // On a read failure the flag is cleared here, because the assignment at the end of
                // the try block was not reached.
                syncingTracks = false;
            }
        }

        private void ResetPlayerTracks()
        {
            syncingTracks = true;
            AudioTrackBox.ItemsSource = SubtitleTrackBox.ItemsSource = null;
            AudioTrackBox.Visibility = SubtitleTrackBox.Visibility = SubtitleEarlierButton.Visibility = SubtitleLaterButton.Visibility = Visibility.Collapsed;
            syncingTracks = false;
            // The delay goes back to zero, so the next subtitle shift starts from no offset.
            subtitleDelayMicroseconds = 0;
        }

        private void AudioTrackChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both track handlers ignore code-driven changes and values that are not an int id.
            if (!syncingTracks && AudioTrackBox.SelectedValue is int id)
            {
                ObservePlayerTask(engine.SelectAudioTrackAsync(playbackRequest, id));
            }
        }

        private void SubtitleTrackChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!syncingTracks && SubtitleTrackBox.SelectedValue is int id)
            {
                ObservePlayerTask(engine.SelectSubtitleTrackAsync(playbackRequest, id));
            }
        }

        private void SubtitleEarlierClick(object sender, RoutedEventArgs e)
        {
            // 500,000 µs is half a second per press.
            ChangeSubtitleDelay(-500_000);
        }

        private void SubtitleLaterClick(object sender, RoutedEventArgs e)
        {
            ChangeSubtitleDelay(500_000);
        }

        private void ChangeSubtitleDelay(long delta)
        {
            // The delay stays within ±10 s. The status shows seconds with a sign: 1,500,000 µs
            // reads "+1.5 s", −500,000 reads "-0.5 s" and zero reads "0.0 s".
            subtitleDelayMicroseconds = Math.Clamp(subtitleDelayMicroseconds + delta, -10_000_000L, 10_000_000L);
            ObservePlayerTask(engine.SubtitleDelayAsync(playbackRequest, subtitleDelayMicroseconds));
            StatusLabel.Text = $"Sincronização da legenda: {subtitleDelayMicroseconds / 1_000_000d:+0.0;-0.0;0.0} s";
            ShowPlayerControls();
        }

        /// <summary>
        /// Finds the episode after the completed one in libraryDetails.Episodes order; it returns
        /// null for non-episodes, when no details are loaded, when the episode is not in the list
        /// and after the last one.
        /// </summary>
        private CatalogItem NextEpisode(CatalogItem completed)
        {
            if (completed.Kind != ContentKind.Episode || libraryDetails == null)
            {
                return null;
            }
            var episodes = libraryDetails.Episodes.ToArray();
            var index = Array.FindIndex(episodes, episode => episode.Key == completed.Key);
            if (index < 0 || index + 1 >= episodes.Length)
            {
                return null;
            }
            return episodes[index + 1];
        }

        private void ShowNextEpisode(CatalogItem episode)
        {
            queuedEpisode = episode;
            // Each timer tick takes one from the count. Starting at 10, ticks one to nine update
            // the text down to 1, and the tenth tick starts the episode.
            nextEpisodeSeconds = 10;
            NextEpisodeTitle.Text = episode.EpisodeLabel;
            NextEpisodeCountdown.Text = $"Reprodução automática em {nextEpisodeSeconds} segundos";
            NextEpisodePanel.Visibility = Visibility.Visible;
            nextEpisodeTimer.Start();
            ShowPlayerControls();
        }

        private async void NextEpisodeTick(object sender, EventArgs e)
        {
            if (--nextEpisodeSeconds > 0)
            {
                NextEpisodeCountdown.Text = $"Reprodução automática em {nextEpisodeSeconds} segundos";
                return;
            }
            await PlayQueuedEpisodeAsync();
        }

        /// <summary>
        /// The queued episode is taken and cleared, and the timer is stopped before awaiting, so a
        /// late tick or a click during playback start finds nothing queued and cannot start it
        /// twice.
        /// </summary>
        private async Task PlayQueuedEpisodeAsync()
        {
            var episode = queuedEpisode;
            queuedEpisode = null;
            nextEpisodeTimer.Stop();
            NextEpisodePanel.Visibility = Visibility.Collapsed;
            if (episode != null)
            {
                await StartPlaybackAsync(episode, false);
            }
        }

        private async void PlayNextEpisodeClick(object sender, RoutedEventArgs e)
        {
            await PlayQueuedEpisodeAsync();
        }

        private async void CancelNextEpisodeClick(object sender, RoutedEventArgs e)
        {
            // Cancelling autoplay also stops the current playback instead of leaving the finished
            // episode on screen.
            queuedEpisode = null;
            nextEpisodeTimer.Stop();
            NextEpisodePanel.Visibility = Visibility.Collapsed;
            await StopPlaybackAsync();
        }

        /// <summary>
        /// Checks for an update at most once at a time, skipping demo and preview modes. A manual
        /// check reopens an update already found instead of asking the service again; an automatic
        /// check shows the panel only for a mandatory update.
        /// </summary>
        private async Task CheckUpdatesAsync(bool manual)
        {
            if (checkingUpdate || closing)
            {
                return;
            }
            if (demo || preview)
            {
                if (manual)
                {
                    StatusLabel.Text = "Demonstração: nenhuma conexão com o serviço de atualização.";
                }
                return;
            }
            if (availableUpdate != null)
            {
                if (manual)
                {
                    await ShowUpdateAsync();
                }
                return;
            }
            checkingUpdate = true;
            UpdateButton.IsEnabled = false;
            try
            {
                var update = await updates.CheckAsync(lifetime.Token);
                // The window may have started closing during the request; the finally block still
                // restores the flag and button.
                if (closing)
                {
                    return;
                }
                // A null result is stored too, so the next check queries the service again.
                availableUpdate = update;
                if (update != null)
                {
                    // The compact layout uses a short button label.
                    UpdateButton.Content = compact ? "↑" : "Nova versão disponível";
                    StatusLabel.Text = "NORROVIO IPTV " + update.VersionName + " disponível. Abra Atualizações para instalar.";
                    if (update.Mandatory || manual)
                    {
                        await ShowUpdateAsync();
                    }
                }
                else if (manual)
                {
                    StatusLabel.Text = ActivationMessage.Text = "Nenhuma atualização Windows válida foi encontrada. Se o serviço estiver indisponível, tente novamente mais tarde.";
                }
            }
            finally
            {
                checkingUpdate = false;
                UpdateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Stops playback, leaving fullscreen first, then shows the update panel and disables the
        /// catalog and activation panels so the rest of the window cannot be used behind it. A
        /// mandatory update hides the Later button.
        /// </summary>
        private async Task ShowUpdateAsync()
        {
            if (availableUpdate == null)
            {
                return;
            }
            if (fullscreen)
            {
                ToggleFullscreen();
            }
            await StopPlaybackAsync();
            if (closing)
            {
                return;
            }
            UpdateTitle.Text = "NORROVIO IPTV " + availableUpdate.VersionName;
            UpdateNotes.Text = availableUpdate.Notes;
            UpdateMessage.Text = availableUpdate.Mandatory
                ? "Esta atualização é necessária para continuar. Seus dados de ativação e favoritos serão preservados."
                : "Atualização do aplicativo Windows. Seus dados de ativação e favoritos serão preservados.";
            UpdateLaterButton.Visibility = availableUpdate.Mandatory ? Visibility.Collapsed : Visibility.Visible;
            CatalogPanel.IsEnabled = ActivationPanel.IsEnabled = false;
            UpdatePanel.Visibility = Visibility.Visible;
            UpdateDownloadButton.Focus();
        }

        private async void UpdateCheckClick(object sender, RoutedEventArgs e)
        {
            await CheckUpdatesAsync(true);
        }

        private void UpdateLaterClick(object sender, RoutedEventArgs e)
        {
            // A mandatory update cannot be dismissed, even if the Later button is reached.
            if (availableUpdate?.Mandatory ?? false)
            {
                return;
            }
            UpdatePanel.Visibility = Visibility.Collapsed;
            CatalogPanel.IsEnabled = ActivationPanel.IsEnabled = true;
        }

        private void UpdateCancelClick(object sender, RoutedEventArgs e)
        {
            updateCancellation?.Cancel();
        }

        /// <summary>
        /// Downloads and verifies the update once; once a prepared file exists, the same button
        /// only launches it. Cancelling, a failed check or a launch failure leaves the buttons
        /// enabled for another try.
        /// </summary>
        private async void UpdateDownloadClick(object sender, RoutedEventArgs e)
        {
            if (availableUpdate == null)
            {
                return;
            }
            if (preparedUpdate != null)
            {
                LaunchPreparedUpdate();
                return;
            }
            // Each download gets a new cancellation source linked to the window lifetime, so the
            // Cancel button or the window closing both stop it; the previous source is disposed
            // first.
            updateCancellation?.Dispose();
            updateCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            UpdateDownloadButton.IsEnabled = false;
            UpdateLaterButton.IsEnabled = false;
            UpdateCancelButton.Visibility = Visibility.Visible;
            UpdateMessage.Text = "Baixando e verificando atualização…";
            try
            {
                // Progress<int> is created on the UI thread, so its callback runs there and can
                // update the controls directly; 100 is treated as the switch from downloading to
                // verification.
                var progress = new Progress<int>(value =>
                {
                    UpdateProgress.Value = value;
                    UpdateMessage.Text = value == 100 ? "Verificando e preparando os arquivos…" : $"Baixando atualização · {value}%";
                });
                preparedUpdate = await updates.PrepareAsync(availableUpdate, progress, updateCancellation.Token);
                if (closing)
                {
                    return;
                }
                UpdateMessage.Text = "Arquivo verificado. Reiniciando na nova versão…";
                LaunchPreparedUpdate();
            }
            catch (OperationCanceledException)
            {
                UpdateMessage.Text = "Download cancelado. Você pode tentar novamente.";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or UnauthorizedAccessException or CryptographicException)
            {
                UpdateMessage.Text = "Não foi possível verificar a atualização. Nenhum arquivo da versão atual foi substituído. Tente novamente.";
            }
            finally
            {
                UpdateDownloadButton.IsEnabled = UpdateLaterButton.IsEnabled = true;
                UpdateCancelButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Points the current shortcuts at the prepared file, then starts it with this process id
        /// so the new version can wait for this one to exit, and closes this window.
        /// </summary>
        private void LaunchPreparedUpdate()
        {
            if (preparedUpdate == null)
            {
                return;
            }
            try
            {
                WindowsShortcuts.RetargetCurrent(preparedUpdate);
                var start = new ProcessStartInfo(preparedUpdate)
                {
                    UseShellExecute = true,
                    Arguments = "--wait-for-process " + Environment.ProcessId
                };
                Process.Start(start);
                Close();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                // preparedUpdate is kept, so pressing the relabelled button calls this method
                // again instead of downloading once more.
                UpdateMessage.Text = "A atualização foi verificada, mas não foi possível reiniciar automaticamente. Pressione Abrir nova versão.";
                UpdateDownloadButton.Content = "Abrir nova versão";
            }
        }
    }
}
