/*
 * Watches a folder for files matching a pattern (default *.csv), reads each new or renamed file's
 * text after a half-second delay and queues it on an unbounded channel. OpenAsync must run first.
 * It starts the watcher and also queues files already present. ReadMessagesAsync drains the
 * channel as one async stream until cancellation or until DisposeAsync completes the writer.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace ZalmeVel.Service.Transports;

public sealed class FileWatchTransport : ITransport
{
    private readonly string _folder;
    private readonly string _pattern;
    private readonly ILogger _log;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// One consumer, ReadMessagesAsync, reads from this channel, while concurrent watcher events
    /// and startup tasks all write to it.
    /// </summary>
    private readonly Channel<string> _channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

    public FileWatchTransport(string folder, string pattern, ILogger log) { _folder = folder; _pattern = string.IsNullOrEmpty(pattern) ? "*.csv" : pattern; _log = log; }

    public string Description => $"file-watch {_folder}/{_pattern}";

    public Task OpenAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(_folder);
        _watcher = new FileSystemWatcher(_folder, _pattern) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite, EnableRaisingEvents = true };
        // These handlers are async lambdas on events, so HandleAsync catches and logs every
        // exception itself.
        _watcher.Created += async (_, e) => await HandleAsync(e.FullPath);
        _watcher.Renamed += async (_, e) =>
        {
            // The rename to ".processed" in HandleAsync raises Renamed too, and this check stops
            // that file from being read again.
            if (e.FullPath.EndsWith(".processed", StringComparison.OrdinalIgnoreCase)) return;
            await HandleAsync(e.FullPath);
        };
        // Also pick up any file already present at startup.
        foreach (var p in Directory.EnumerateFiles(_folder, _pattern).Where(p => !p.EndsWith(".processed", StringComparison.OrdinalIgnoreCase)))
            _ = HandleAsync(p);
        _log.LogInformation("File watcher started on {Folder} with pattern {Pattern}", _folder, _pattern);
        return Task.CompletedTask;
    }

    private async Task HandleAsync(string path)
    {
        try
        {
            // Monitor software sometimes holds the file open briefly after writing
            // the last frame. A short settle delay avoids reading a partial write.
            await Task.Delay(500);
            var content = await File.ReadAllTextAsync(path);
            await _channel.Writer.WriteAsync(content);
            // The rename comes after queuing, so a failed rename is only logged and the message is
            // still delivered. Overwrite replaces an older ".processed" file with the same name.
            try { File.Move(path, path + ".processed", overwrite: true); }
            catch (Exception ex) { _log.LogWarning(ex, "Couldn't rename {Path} to .processed", path); }
        }
        catch (Exception ex) { _log.LogError(ex, "FileWatch read failed for {Path}", path); }
    }

    public async IAsyncEnumerable<string> ReadMessagesAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // The loop ends once DisposeAsync completes the writer and the channel is empty.
        // Cancellation makes WaitToReadAsync throw.
        while (await _channel.Reader.WaitToReadAsync(ct))
            while (_channel.Reader.TryRead(out var msg))
                yield return msg;
    }

    public ValueTask DisposeAsync()
    {
        try { if (_watcher is not null) _watcher.EnableRaisingEvents = false; } catch { }
        _watcher?.Dispose();
        _watcher = null;
        // Completing the writer lets a waiting reader finish instead of blocking forever.
        _channel.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }
}
