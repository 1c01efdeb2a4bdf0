// Stand-in for Unity's WWW: a real HTTP GET (or POST when there is post data) through .NET on a background task,
// or a file:// read. A coroutine that yields it waits until it is done (IWaitUntilDone).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW : IWaitUntilDone, IDisposable
	{
		static readonly HttpClient client = new HttpClient();

		readonly CancellationTokenSource cancel = new CancellationTokenSource();
		volatile bool done;
		long received;
		long expected = -1;
		byte[] data;
		string failure;

		public WWW(string url) : this(url, null, null)
		{
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			Task.Run(() => Fetch(url, postData, headers));
		}

		public bool isDone
		{
			get { return done; }
		}

		/// <summary>The share of the body received so far (0 while its length is unknown, 1 when done).</summary>
		public float progress
		{
			get
			{
				if (done)
					return 1f;
				long total = Interlocked.Read(ref expected);
				return total > 0 ? Mathf.Clamp01((float)Interlocked.Read(ref received) / total) : 0f;
			}
		}

		public byte[] bytes
		{
			get { return done && data != null ? data : new byte[0]; }
		}

		/// <summary>Null on success; otherwise what went wrong, e.g. "404 Not Found".</summary>
		public string error
		{
			get { return done ? failure : null; }
		}

		public void Dispose()
		{
			cancel.Cancel();
		}

		async Task Fetch(string url, byte[] postData, Dictionary<string, string> headers)
		{
			try
			{
				// A file:// URL, or a plain local path (the desktop streamingAssetsPath has no scheme).
				if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) || Path.IsPathRooted(url))
				{
					string path = Path.IsPathRooted(url) ? url : new Uri(url).LocalPath;
					if (!File.Exists(path))
					{
						failure = "Couldn't open file " + path;
						return;
					}
					data = File.ReadAllBytes(path);
					return;
				}

				var request = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, url);
				if (postData != null)
					request.Content = new ByteArrayContent(postData);
				if (headers != null)
				{
					foreach (var header in headers)
					{
						if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
							request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
					}
				}

				using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
				{
					Interlocked.Exchange(ref expected, response.Content.Headers.ContentLength ?? -1);
					var body = new MemoryStream();
					using (var stream = await response.Content.ReadAsStreamAsync(cancel.Token))
					{
						var buffer = new byte[16384];
						int n;
						while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
						{
							body.Write(buffer, 0, n);
							Interlocked.Add(ref received, n);
						}
					}
					data = body.ToArray();
					if (!response.IsSuccessStatusCode)
						failure = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			}
			catch (Exception e)
			{
				failure = e is OperationCanceledException ? "Aborted" : e.Message;
			}
			finally
			{
				done = true;
			}
		}
	}
}
