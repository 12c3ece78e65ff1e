using Oblatix.ManicTime.Shared.Ui;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Ui
{
	public static class AsyncEnumerableUiRequestExtensions
	{
		/// <summary>
		/// Converts the async enumerable to ND-JSON stream (a stream that contains one JSON document per line).
		/// </summary>
		public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
		{
			await foreach (var item in items.WithCancellation(cancellationToken))
			{
				// Serialization ignores the token so a document is never left half-written.
				// Cancellation takes effect between items.
				await JsonSerializer.SerializeAsync(stream, item, UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
				await stream.WriteAsync(NewLine, cancellationToken);
				// Flushing after every line lets the reader handle each item as it arrives.
				await stream.FlushAsync(cancellationToken);
			}
		}

		private static readonly byte[] NewLine = "\n"u8.ToArray();
	}
}
