namespace CourseDocuments;

internal sealed class DeviceIdentityException(string message, Exception inner) : Exception(message, inner);

internal static class ReaderRuntimeSetup {
  public static async Task Ensure(Func<bool> installed, Func<CancellationToken, Task<string>> download, Func<string, bool> trusted, Func<string, CancellationToken, Task> install, Action<string> status, CancellationToken token) {
    if (installed()) return;
    status("正在下载微软 WebView2 组件…");
    var file = await download(token);
    try {
      if (!trusted(file)) throw new InvalidDataException("微软组件签名校验失败，请稍后重试。");
      status("正在安装 WebView2，首次启动可能需要几分钟…");
      await install(file, token);
      if (!installed()) throw new IOException("WebView2 安装未完成，请联网重试，或联系管理员。");
    } finally {
      try { File.Delete(file); } catch { }
    }
  }
}
