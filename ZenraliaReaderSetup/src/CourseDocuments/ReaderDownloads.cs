namespace CourseDocuments;

internal static class ReaderDownloads {
  public static async Task Download(HttpClient client, Uri url, string file, long limit, Action<long>? progress, CancellationToken token) {
    using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
    response.EnsureSuccessStatusCode();
    if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("下载文件超过大小限制。");
    using var input = await response.Content.ReadAsStreamAsync(token);
    await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
    var buffer = new byte[81920];
    for (var total = 0L; ; ) {
      var n = await input.ReadAsync(buffer, token);
      if (n == 0) return;
      total += n;
      if (total > limit) throw new InvalidDataException("下载文件超过大小限制。");
      await output.WriteAsync(buffer.AsMemory(0, n), token);
      progress?.Invoke(total);
    }
  }
}
