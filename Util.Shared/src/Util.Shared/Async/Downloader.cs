/*
 * Wraps WebClient's event-based downloads in tasks, with an inactivity timeout and optional
 * cancellation, and adds a helper that downloads a zip archive and extracts it. Each public
 * download method passes DownloadAsync two lambdas: one starts the WebClient operation, and the
 * other subscribes to that operation's completed event and forwards it to a shared result setter.
 * DownloadAsync completes one TaskCompletionSource from whichever path acts first: the completed
 * event, the caller's token, or the timeout loop. The webClient local is the flag each of these
 * paths checks and clears, so that later ones do nothing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Util.Shared.Async
{
	public static class Downloader
	{
		public static async Task DownloadZipFileAndExtractAsync(
			Uri url, string path,
			DownloadProgressHandler handler = null,
			TimeSpan timeout = default,
			CancellationToken? cancellationToken = null
		) {
			// A GUID makes the temporary file name unique per call, and the archive is fully
			// downloaded before extraction starts.
			var temporaryFile = $"{Path.GetTempPath()}/Download_{Guid.NewGuid()}";

			await DownloadFileAsync(url, temporaryFile, handler, timeout, cancellationToken)
				.ConfigureAwait(false);

			// Deletion and extraction run on the thread pool. An existing target directory is
			// removed first so the extracted tree replaces it rather than meeting files already
			// there.
			await Task.Run(() => {
				if (Directory.Exists(path)) {
					try {
						DirectoryAsync.Delete(path);
					} catch (Exception e) {
						throw new IOException($"Deleting existing path '{path}' failed", e);
					}
				}

				ZipFile.ExtractToDirectory(temporaryFile, path);
				// If extraction throws, this line is not reached and the temporary file stays on
				// disk.
				File.Delete(temporaryFile);
			});
		}

		public static Task<string> DownloadStringAsync(
			Uri url, DownloadProgressHandler handler = null,
			TimeSpan timeout = default,
			CancellationToken? cancellationToken = null
		) {
			// args.Result is read inside the setter's try block, so an exception from reading it
			// becomes a DownloaderException instead of escaping the event handler.
			return DownloadAsync<string>(
				nameof(DownloadStringAsync), url, timeout,
				webClient => webClient.DownloadStringAsync(url),
				(webClient, setResult) => webClient.DownloadStringCompleted += (sender, args) => setResult(args, () => args.Result),
				handler, cancellationToken
			);
		}

		public static Task<byte[]> DownloadDataAsync(
			Uri url, DownloadProgressHandler handler = null,
			TimeSpan timeout = default,
			CancellationToken? cancellationToken = null
		) {
			return DownloadAsync<byte[]>(
				nameof(DownloadDataAsync), url, timeout,
				webClient => webClient.DownloadDataAsync(url),
				(webClient, setResult) => webClient.DownloadDataCompleted += (sender, args) => setResult(args, () => args.Result),
				handler, cancellationToken
			);
		}

		public static Task<FileInfo> DownloadFileAsync(
			Uri url, string fileName, DownloadProgressHandler handler = null,
			TimeSpan timeout = default,
			CancellationToken? cancellationToken = null
		) {
			return DownloadFileAsync(url, new FileInfo(fileName), handler, timeout, cancellationToken);
		}
		public static Task<FileInfo> DownloadFileAsync(
			Uri url, FileInfo file, DownloadProgressHandler handler = null,
			TimeSpan timeout = default,
			CancellationToken? cancellationToken = null
		) {
			return DownloadAsync<FileInfo>(
				nameof(DownloadFileAsync), url, timeout,
				webClient => webClient.DownloadFileAsync(url, file.ToString()),
				(webClient, setResult) => webClient.DownloadFileCompleted += (sender, args) => setResult(args, () => file),
				handler, cancellationToken
			);
		}

		/// <summary>
		/// SetDownloadResult takes the event args and a deferred getter for the result;
		/// DownloadCompleted is how each caller wires its own WebClient completed event to that
		/// setter.
		/// </summary>
		private delegate void SetDownloadResult<T>(AsyncCompletedEventArgs args, Func<T> result);
		private delegate void DownloadCompleted<T>(WebClient webClient, SetDownloadResult<T> setResult);
		private static async Task<T> DownloadAsync<T>(
			string name, Uri url, TimeSpan timeoutTime,
			Action<WebClient> downloadCommand,
			DownloadCompleted<T> onDownloadCompleted,
			DownloadProgressHandler handler,
			CancellationToken? cancellationToken = null
		) {
			// Zero, the default, becomes 10 seconds; a negative timeout skips the timeout wait
			// entirely.
			if (timeoutTime == TimeSpan.Zero) {
				timeoutTime = TimeSpan.FromSeconds(10);
			}

			var onComplete = new TaskCompletionSource<T>();
			// This measures time since the last progress event, not total download time, because
			// each progress event restarts it.
			var downloadTimeout = new Stopwatch();
			downloadTimeout.Start();

			using (var cancellationTokenSourceTimeout = new CancellationTokenSource()) {
				var cancellationTokenRegistration = new DisposableWrapper();

				// Null means the download has not been armed yet or has already been finished by
				// one path, so the completion and cancellation paths do nothing.
				WebClient webClient = null;
				// Stops the timeout loop, releases the token registration, and clears webClient so
				// that any later callback is ignored.
				void CancelDownloadOrTimeout() {
					cancellationTokenSourceTimeout.Cancel();
					cancellationTokenRegistration.Dispose();
					webClient = null;
				}
				// A null exception means the caller's token fired and the task is cancelled; a
				// non-null one comes from the timeout and faults the task. The client is captured
				// before it is cleared so it can still be told to cancel.
				void CancelDownload(Exception exception) {
					if (webClient != null) {
						var webClientToCancel = webClient;
						CancelDownloadOrTimeout();
						webClientToCancel.CancelAsync();
						if (exception == null) {
							onComplete.SetCanceled();
						} else {
							onComplete.SetException(exception);
						}
					}
				}

				using (var client = new WebClient()) {
					client.Encoding = Encoding.UTF8;

					// Because progress resets the inactivity timer, a 60-second download with
					// steady progress never times out under the 10-second default.
					client.DownloadProgressChanged += (sender, e) => {
						downloadTimeout.Restart();
						handler?.Invoke(e);
					};

					// A completed event raised by CancelAsync arrives after webClient was cleared,
					// so it cannot overwrite the cancelled or timed-out result.
					onDownloadCompleted(client, (args, downloadResult) => {
						if (webClient != null) {
							CancelDownloadOrTimeout();

							if (args.Error != null) {
								onComplete.SetException(new DownloaderException($"{name} with url '{url}' failed", args.Error));
							} else {
								try {
									onComplete.SetResult(downloadResult());
								} catch (Exception e) {
									onComplete.SetException(new DownloaderException($"{name} with url '{url}' could not be completed", e));
								}
							}
						}
					});

					try {
						downloadCommand(client);
					} catch (Exception e) {
						throw new DownloaderException($"{name} with url '{url}' failed to start", e);
					}

					#pragma warning disable IDE0068 // Use recommended dispose pattern

					cancellationTokenRegistration.Object = cancellationToken?.Register(() => CancelDownload(null));

					#pragma warning restore IDE0068 // Use recommended dispose pattern

					// webClient is assigned only after the start call and the token registration,
					// which arms the completion and cancellation paths.
					webClient = client;

					if (timeoutTime > TimeSpan.Zero) {
						// Returns once the timeout fires or once any completion path cancels the
						// timeout token source.
						await WaitForEnoughTimeToPassOrCancellationAsync(
							() => downloadTimeout.Elapsed, timeoutTime,
							() => CancelDownload(new DownloaderException($"Download of '{url}' timed out")),
							cancellationTokenSourceTimeout.Token
						);
					}

					return await onComplete.Task;
				}
			}
		}

		private static async Task WaitForEnoughTimeToPassOrCancellationAsync(Func<TimeSpan> getTimeElapsed, TimeSpan howMuchTimeNeedsToPass, Action onElapsed, CancellationToken cancellationToken) {
			do {
				// The stopwatch can be restarted during the delay, so the remainder is recomputed
				// each pass. For example, with a 10 s timeout and progress at 7 s, after the first
				// delay elapsed is 3 s, so the loop waits 7 s more.
				var timeRemaining = howMuchTimeNeedsToPass - getTimeElapsed();
				if (timeRemaining <= TimeSpan.Zero) {
					onElapsed();
					break;
				}
				try {
					await Task.Delay(timeRemaining, cancellationToken);
				} catch (TaskCanceledException) {
					break;
				}
			}
			while (!cancellationToken.IsCancellationRequested);
		}

		public delegate void DownloadProgressHandler(DownloadProgressChangedEventArgs args);
	}

	public class DownloaderException : Exception
	{
		public DownloaderException(string message) : base(message) {}
		public DownloaderException(string message, Exception innerException) : base(message, innerException) {}
	}
}
